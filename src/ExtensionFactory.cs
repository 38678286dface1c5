/*
 * Exposes the per-entity extension data access objects and the metadata lists through one instance
 * of IExtensionFactory, reading each value from ExtensionDaoFactory on every access. It keeps no
 * state of its own, so callers that hold this object see whatever ExtensionDaoFactory holds at the
 * time of each call. Schema updates are forwarded the same way.
 */
using System.Collections.Generic;
using Spring.Objects.Factory;
using PELDEBEX.ServerCluster.MetaData;

namespace PELDEBEX.ServerCluster.Extension
{
    /// <summary>
    /// 通用数据读取器
    /// </summary>
    public class ExtensionFactory : IExtensionFactory
    {
        /// <summary>
        /// 联系人扩展属性访问器
        /// </summary>
        public IContactExtensionDao ContactExtensionDao
        {
            get
            {
                // Nothing is cached here; each get asks ExtensionDaoFactory again, so the result
                // follows any change it makes.
                return ExtensionDaoFactory.ContactExtensionDao;
            }
        }

        /// <summary>
        /// 项目扩展属性访问器
        /// </summary>
        public IProjectExtensionDao ProjectExtensionDao
        {
            get
            {
                return ExtensionDaoFactory.ProjectExtensionDao;
            }
        }

        /// <summary>
        /// 公司扩展属性扩展
        /// </summary>
        public ICompanyExtensionDao CompanyExtensionDao
        {
            get
            {
                return ExtensionDaoFactory.CompanyExtensionDao;
            }
        }

        /// <summary>
        /// 机会扩展属性扩展
        /// </summary>
        public IOpportunityExtensionDao OpportunityExtensionDao
        {
            get
            {
                return ExtensionDaoFactory.OpportunityExtensionDao;
            }
        }

        /// <summary>
        /// 活动扩展属性扩展
        /// </summary>
        public ITaskExtensionDao TaskExtensionDao
        {
            get
            {
                return ExtensionDaoFactory.TaskExtensionDao;
            }
        }

        /// <summary>
        /// 所有联系人元定义信息
        /// </summary>
        public IList<ContactMeta> ContactMetas
        {
            get
            {
                // The metadata lists are returned as ExtensionDaoFactory supplies them, without
                // copying, so a change made through the list is a change to that same list.
                return ExtensionDaoFactory.ContactMetas;
            }
        }

        /// <summary>
        /// 所有公司元定义信息
        /// </summary>
        public IList<CompanyMeta> CompanyMetas
        {
            get
            {
                return ExtensionDaoFactory.CompanyMetas;
            }
        }

        /// <summary>
        /// 所有项目元定义信息
        /// </summary>
        public IList<ProjectMeta> ProjectMetas
        {
            get
            {
                return ExtensionDaoFactory.ProjectMetas;
            }
        }

        /// <summary>
        /// 所有机会元定义信息
        /// </summary>
        public IList<OpportunityMeta> OpportunityMetas
        {
            get
            {
                return ExtensionDaoFactory.OpportunityMetas;
            }
        }

        /// <summary>
        /// 所有活动元定义信息
        /// </summary>
        public IList<TaskMeta> TaskMetas
        {
            get
            {
                return ExtensionDaoFactory.TaskMetas;
            }
        }

        /// <summary>
        /// 更新扩展数据结构定义
        /// </summary>
        /// <typeparam name="TEntity">要更新的扩展的类型名称，应为EntityMeta的子类型</typeparam>
        /// <param name="metas">扩展结构定义列表</param>
        public void UpdateExtensionSchema<TEntity>(IList<TEntity> metas) where TEntity : EntityMeta
        {
            // TEntity must derive from EntityMeta; the list goes unchanged to ExtensionDaoFactory,
            // which carries out the schema update.
            ExtensionDaoFactory.UpdateExtensionSchema(metas);
        }
    }

}
