/*
 * Persists extension objects of type T as NHibernate dynamic-map entities: each T names its entity
 * through ObjectName, and its Extensions dictionary is the map that NHibernate reads and writes.
 * Every public method first checks through IsEntity that this name is registered in the session
 * factory's class metadata; if it is not, the method does nothing and returns null, an empty list,
 * Guid.Empty or default. Reads copy each entry of a returned map into the Extensions of a fresh T,
 * while Save, SaveOrUpdate and Replicate pass Extensions straight to the session. Each operation
 * opens its own session and transaction and commits before leaving. Delete only flags the row as
 * removed and stamps its time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Spring.Data.NHibernate.Generic.Support;

using NHibernate;
using NHibernate.Metadata;
using NHibernate.Criterion;

using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Extension
{
    /// <summary>
    /// 扩展访问器
    /// </summary>
    public class ObjectExtensionDao<T> : HibernateDaoSupport, IObjectExtensionDao<T> where T : ObjectExtension, new()
    {
        /// <summary>
        /// Clock that supplies the trimmed UTC time written as the timestamp by Save, SaveOrUpdate
        /// and Delete; the constructor sets it to a DateTimeSystem.
        /// </summary>
        private readonly IDateTime _dateTime;

        /// <summary>
        /// 构建扩展的访问器
        /// </summary>
        public ObjectExtensionDao()
        {
            _dateTime = new DateTimeSystem();
        }

        /// <summary>
        /// 创建新对象
        /// </summary>
        /// <returns></returns>
        public T New()
        {
            // Builds a blank T only for a mapped entity; ProcessEntity then clears Id and
            // IsRemoved and adds a null entry for each mapped property, so the map has the
            // entity's full shape before it is first saved.
            var objectName = GetObjectName();
            if (IsEntity(objectName))
            {
                var oe = new T();
                if (IsEntity(objectName))
                {
                    ProcessEntity(oe);
                }
                else
                {
                    oe.Extensions.Clear();
                }
                return oe;
            }
            return null;
        }

        /// <summary>
        /// 读取所有
        /// </summary>
        /// <returns></returns>
        [Spring.Transaction.Interceptor.Transaction(ReadOnly = true)]
        public IList<T> LoadAll()
        {
            var objectName = GetObjectName();
            var objectExtensions = new List<T>();
            if (IsEntity(objectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Criteria with no restriction returns every stored row of the entity; no
                    // filter on the removed flag is added here.
                    var dictionaries = session.CreateCriteria(objectName).List();
                    // In dynamic-map mode each result row is an IDictionary keyed by property
                    // name, which is why the cast is used.
                    foreach (IDictionary dictionary in dictionaries)
                    {
                        var objectExtension = new T();
                        foreach (DictionaryEntry dictionaryEntry in dictionary)
                        {
                            // Property names become Extensions keys one by one, so a T built by
                            // new T() ends up holding the loaded values.
                            objectExtension.Extensions[(string)dictionaryEntry.Key] = dictionaryEntry.Value;
                        }
                        objectExtensions.Add(objectExtension);
                    }
                    transaction.Commit();
                }
            }
            return objectExtensions;
        }

        [Spring.Transaction.Interceptor.Transaction(System.Data.IsolationLevel.RepeatableRead)]
        public void Replicate(T objectExtension)
        {
            if (IsEntity(objectExtension.ObjectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // ReplicationMode.Overwrite stores the map under the identifier it already
                    // holds and replaces any row that has the same id, instead of generating a new
                    // one.
                    session.Replicate(objectExtension.ObjectName, objectExtension.Extensions, ReplicationMode.Overwrite);
                    transaction.Commit();
                }
            }
        }

        public IList<T> LoadAllByIds(IList<Guid> ids)
        {
            IList<T> objectExtensionList = new List<T>();
            var objectName = GetObjectName();
            if (IsEntity(objectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Ids are queried in the groups that Split(2000) yields, one IN restriction on
                    // Id per group, all inside a single session and transaction; ids with no
                    // matching row add nothing to the result.
                    foreach (var idslist in ids.Split(2000))
                    {
                        foreach (var item in session.CreateCriteria(objectName).Add(Restrictions.In("Id", idslist.ToArray())).List())
                        {
                            T objectExtension = new T();
                            // A result that is not a map still adds a T to the list, but with
                            // empty Extensions.
                            var dictionary = item as IDictionary;
                            if (dictionary != null)
                            {
                                foreach (DictionaryEntry dictionaryEntry in dictionary)
                                {
                                    objectExtension.Extensions[(string)dictionaryEntry.Key] = dictionaryEntry.Value;
                                }
                            }
                            objectExtensionList.Add(objectExtension);
                        }
                    }
                    transaction.Commit();
                }
            }
            return objectExtensionList;
        }

        /// <summary>
        /// 根据标识读取
        /// </summary>
        /// <param name="id">扩展属性对象标识</param>
        /// <returns></returns>
        [Spring.Transaction.Interceptor.Transaction(ReadOnly = true)]
        public T Load(Guid id)
        {
            var objectName = GetObjectName();
            if (IsEntity(objectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    var objectExtension = new T();
                    // Session.Get returns null when no row has this id, and that case is handled
                    // below.
                    var dictionary = (IDictionary)session.Get(objectName, id);
                    // The commit comes before the copy, which only reads the map already returned.
                    transaction.Commit();
                    if (dictionary != null)
                    {
                        foreach (DictionaryEntry dictionaryEntry in dictionary)
                        {
                            objectExtension.Extensions[(string)dictionaryEntry.Key] = dictionaryEntry.Value;
                        }
                    }
                    else
                    {
                        // For a missing row Load returns a blank entity from New carrying the
                        // requested id instead of null, unlike Get.
                        objectExtension = New();
                        objectExtension.Id = id;
                    }
                    return objectExtension;
                }
            }
            return null;
        }

        /// <summary>
        /// 保存扩展属性对象
        /// </summary>
        /// <param name="objectExtension">扩展属性对象</param>
        /// <returns>扩展属性对象标识</returns>
        [Spring.Transaction.Interceptor.Transaction(System.Data.IsolationLevel.RepeatableRead)]
        public Guid Save(T objectExtension)
        {
            if (IsEntity(objectExtension.ObjectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Timestamp is set before the save so that it is taken at write time.
                    objectExtension.Timestamp = _dateTime.UtcNowTrimed;
                    session.Save(objectExtension.ObjectName, objectExtension.Extensions);
                    transaction.Commit();
                }
                // The id is read from the object after the commit.
                return objectExtension.Id;
            }
            return Guid.Empty;
        }

        [Spring.Transaction.Interceptor.Transaction(System.Data.IsolationLevel.RepeatableRead)]
        public void SaveOrUpdate(T objectExtension)
        {
            if (IsEntity(objectExtension.ObjectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    objectExtension.Timestamp = _dateTime.UtcNowTrimed;
                    // SaveOrUpdate lets NHibernate choose between insert and update based on the
                    // identifier in the map.
                    session.SaveOrUpdate(objectExtension.ObjectName, objectExtension.Extensions);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// 删除指当标识的扩展属性对象
        /// </summary>
        /// <param name="id">扩展属性对象标识</param>
        [Spring.Transaction.Interceptor.Transaction(System.Data.IsolationLevel.RepeatableRead)]
        public void Delete(Guid id)
        {
            var objectName = GetObjectName();
            if (IsEntity(objectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Delete is soft: the row is loaded, its removed flag set to true and its
                    // timestamp refreshed, then updated; an unknown id only commits an empty
                    // transaction.
                    IDictionary dictionary = (IDictionary) session.Get(objectName, id);
                    if (dictionary != null)
                    {
                        dictionary[ObjectExtension.IsRemovedPropertyName] = true;
                        dictionary[ObjectExtension.TimestampPropertyName] = _dateTime.UtcNowTrimed;
                        session.Update(objectName, dictionary);
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// 将对象转化为可用Nhibernate存储的对象
        /// </summary>
        /// <param name="o"></param>
        private void ProcessEntity(ObjectExtension o)
        {
            // Resets the identity fields so that the new object counts as unsaved and not removed.
            o.Id = Guid.Empty;
            o.IsRemoved = false;

            // Class metadata is keyed by entity name, the same key IsEntity checks.
            var metaDatas = SessionFactory.GetAllClassMetadata();
            if (metaDatas.ContainsKey(o.ObjectName))
            {
                foreach (string name in metaDatas[o.ObjectName].PropertyNames)
                {
                    // Built-in properties are skipped so that their values set above and by T
                    // itself stay as they are; every other mapped property gets a null
                    // placeholder.
                    if (!ObjectExtension.BuildInPropertyNames.Contains(name))
                    {
                        o.Extensions[name] = null;
                    }
                }
            }
        }

        /// <summary>
        /// 读取扩展属性对象
        /// </summary>
        /// <param name="id">扩展属性对象标识</param>
        /// <returns></returns>
        [Spring.Transaction.Interceptor.Transaction(ReadOnly = true)]
        public T Get(Guid id)
        {
            var objectName = GetObjectName();
            // Stays default when the entity is not mapped.
            var objectExtension = default(T);
            if (IsEntity(objectName))
            {
                using (ISession session = SessionFactory.OpenSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    objectExtension = new T();
                    // For a missing row Get returns an empty T rather than null or a blank from
                    // New.
                    var dictionary = (IDictionary)session.Get(objectName, id);
                    if (dictionary != null)
                    {
                        foreach (DictionaryEntry dictionaryEntry in dictionary)
                        {
                            objectExtension.Extensions[(string)dictionaryEntry.Key] = dictionaryEntry.Value;
                        }
                    }
                    transaction.Commit();
                }
            }
            return objectExtension;
        }

        private bool IsEntity(string objectName)
        {
            // Reads the full metadata map of the session factory on every call.
            return SessionFactory.GetAllClassMetadata().ContainsKey(objectName);
        }

        private static string GetObjectName()
        {
            // ObjectName is an instance member, so a throwaway T is built just to read it; the
            // new() constraint on T makes this possible.
            return new T().ObjectName;
        }
    }

    /// <summary>
    /// 项目扩展属性访问器
    /// </summary>
    public class ProjectExtensionDao : ObjectExtensionDao<ProjectExtension>, IProjectExtensionDao
    {
    }

    /// <summary>
    /// 机会扩展属性访问器
    /// </summary>
    public class OpportunityExtensionDao : ObjectExtensionDao<OpportunityExtension>, IOpportunityExtensionDao
    {
    }

    /// <summary>
    /// 活动扩展属性访问器
    /// </summary>
    public class TaskExtensionDao : ObjectExtensionDao<TaskExtension>, ITaskExtensionDao
    {
    }
}
