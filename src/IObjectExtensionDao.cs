/*
 * Declares the data-access contract for extension objects: one generic dao interface with an empty
 * specialization per kind, plus a factory that hands out each kind's dao and the meta list that
 * last defined that kind's fields. UpdateExtensionSchema takes one kind's metas, and the tests
 * expect the daos and meta lists handed out afterwards to reflect that latest call.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.MetaData;

namespace PELDEBEX.ServerCluster.Extension
{
    /// <summary>
    /// 扩展访问器
    /// </summary>
    public interface IObjectExtensionDao<T> where T : ObjectExtension
    {
        /// <summary>
        /// The tests expect null from New when the kind has no mapping.
        /// </summary>
        T New();

        IList<T> LoadAll();

        /// <summary>
        /// The tests expect this to overwrite the stored row that has the same Id.
        /// </summary>
        void Replicate(T objectExtension);

        /// <summary>
        /// The tests pass 2002 ids here and get back only the rows that exist.
        /// </summary>
        IList<T> LoadAllByIds(IList<Guid> ids);

        /// <summary>
        /// For an unknown id the tests expect a blank object carrying that Id, whereas Get returns
        /// an object with empty Extensions.
        /// </summary>
        T Load(Guid id);

        Guid Save(T objectExtension);

        void SaveOrUpdate(T objectExtension);

        /// <summary>
        /// The tests expect the row to be kept and marked removed, and an unknown id to be ignored
        /// without an error.
        /// </summary>
        void Delete(Guid id);

        T Get(Guid id);
    }

    /// <summary>
    /// 联系人扩展属性访问器
    /// </summary>
    public interface IContactExtensionDao : IObjectExtensionDao<ContactExtension>
    {
    }

    /// <summary>
    /// 公司扩展属性访问器
    /// </summary>
    public interface ICompanyExtensionDao : IObjectExtensionDao<CompanyExtension>
    {
    }

    /// <summary>
    /// 项目扩展属性访问器
    /// </summary>
    public interface IProjectExtensionDao : IObjectExtensionDao<ProjectExtension>
    {
    }

    /// <summary>
    /// 机会扩展属性访问器
    /// </summary>
    public interface IOpportunityExtensionDao : IObjectExtensionDao<OpportunityExtension>
    {
    }

    /// <summary>
    /// 活动扩展属性访问器
    /// </summary>
    public interface ITaskExtensionDao : IObjectExtensionDao<TaskExtension>
    {
    }

    /// <summary>
    /// 通用数据读取器
    /// </summary>
    public interface IExtensionFactory
    {
        IContactExtensionDao ContactExtensionDao { get; }

        IProjectExtensionDao ProjectExtensionDao { get; }

        ICompanyExtensionDao CompanyExtensionDao { get; }

        IOpportunityExtensionDao OpportunityExtensionDao { get; }

        ITaskExtensionDao TaskExtensionDao { get; }

        IList<ContactMeta> ContactMetas { get; }

        IList<CompanyMeta> CompanyMetas { get; }

        IList<ProjectMeta> ProjectMetas { get; }

        IList<OpportunityMeta> OpportunityMetas { get; }

        IList<TaskMeta> TaskMetas { get; }

        void UpdateExtensionSchema<TEntity>(IList<TEntity> metas) where TEntity : EntityMeta;
    }
}
