// Stand-in for the parts of Spring.NET's NHibernate support (Spring.Data.NHibernate5) that this
// library and its Spring objects file call: no Spring package is served here. NHibernate does
// the work: the session factory is built from the config files, the properties and the mapping
// files that the objects file gives; "file://" paths are relative to the current directory.
// Disposing it closes the session factory.
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Cfg;
using Spring.Objects.Factory;

namespace Spring.Data.NHibernate
{
    public class LocalSessionFactoryObject : IFactoryObject, IDisposable
    {
        private ISessionFactory _sessionFactory;

        public string[] ConfigFilenames { get; set; }

        public IDictionary<string, string> HibernateProperties { get; set; }

        public string[] MappingResources { get; set; }

        public object GetObject()
        {
            if (_sessionFactory == null)
            {
                var configuration = new Configuration();
                foreach (var configFilename in ConfigFilenames)
                    configuration.Configure(LocalPath(configFilename));
                configuration.AddProperties(HibernateProperties);
                foreach (var mappingResource in MappingResources ?? new string[0])
                    configuration.AddFile(LocalPath(mappingResource));
                _sessionFactory = configuration.BuildSessionFactory();
            }
            return _sessionFactory;
        }

        public void Dispose()
        {
            if (_sessionFactory != null)
                _sessionFactory.Close();
        }

        private static string LocalPath(string path)
        {
            return path.StartsWith("file://") ? path.Substring("file://".Length) : path;
        }
    }
}

namespace Spring.Data.NHibernate.Generic.Support
{
    public abstract class HibernateDaoSupport
    {
        public ISessionFactory SessionFactory { get; set; }
    }
}
