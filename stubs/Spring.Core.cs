// Stand-in for the parts of Spring.NET (Spring.Core) that this library calls: no Spring package
// is served here. XmlApplicationContext reads a Spring objects file: each object's type by its
// assembly-qualified name and its properties by value, ref, list of values and dictionary of
// entries, one instance per id, all made when the context is built; a factory object hands out
// its product instead of itself; disposing the context disposes the objects it made. The
// Transaction attribute is only a marker here.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Spring.Objects.Factory;

namespace Spring.Objects.Factory
{
    public interface IFactoryObject
    {
        object GetObject();
    }
}

namespace Spring.Context
{
    public interface IApplicationContext
    {
        object GetObject(string name);
    }
}

namespace Spring.Context.Support
{
    public class XmlApplicationContext : IApplicationContext, IDisposable
    {
        private static readonly XNamespace Ns = "http://www.springframework.net";
        private readonly Dictionary<string, XElement> _definitions = new Dictionary<string, XElement>();
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public XmlApplicationContext(string path)
        {
            foreach (var definition in XDocument.Load(path).Root.Elements(Ns + "object"))
                _definitions.Add((string)definition.Attribute("id"), definition);
            foreach (var id in _definitions.Keys)
                GetObject(id);
        }

        public object GetObject(string name)
        {
            object instance;
            if (!_objects.TryGetValue(name, out instance))
            {
                var definition = _definitions[name];
                instance = Activator.CreateInstance(Type.GetType((string)definition.Attribute("type"), true));
                foreach (var property in definition.Elements(Ns + "property"))
                {
                    var propertyInfo = instance.GetType().GetProperty((string)property.Attribute("name"));
                    propertyInfo.SetValue(instance, GetValue(property, propertyInfo.PropertyType));
                }
                _objects[name] = instance;
            }
            var factoryObject = instance as IFactoryObject;
            return factoryObject != null ? factoryObject.GetObject() : instance;
        }

        public void Dispose()
        {
            foreach (var disposable in _objects.Values.OfType<IDisposable>())
                disposable.Dispose();
        }

        private object GetValue(XElement property, Type type)
        {
            if (property.Attribute("ref") != null)
                return GetObject((string)property.Attribute("ref"));
            if (property.Attribute("value") != null)
                return Convert.ChangeType((string)property.Attribute("value"), type, CultureInfo.InvariantCulture);
            var list = property.Element(Ns + "list");
            if (list != null)
                return list.Elements(Ns + "value").Select(value => value.Value.Trim()).ToArray();
            return property.Element(Ns + "dictionary").Elements(Ns + "entry")
                .ToDictionary(entry => (string)entry.Attribute("key"), entry => (string)entry.Attribute("value"));
        }
    }

    /// <summary>
    /// Holds the caller's global context.
    /// </summary>
    public static class ContextRegistry
    {
        private static IApplicationContext _context;

        public static IApplicationContext GetContext()
        {
            return _context;
        }

        public static void RegisterContext(IApplicationContext context)
        {
            _context = context;
        }
    }
}

namespace Spring.Transaction.Interceptor
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute()
        {
        }

        public TransactionAttribute(IsolationLevel isolationLevel)
        {
        }

        public bool ReadOnly { get; set; }
    }
}
