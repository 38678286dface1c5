using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.MetaData
{
    /// <summary>
    /// 扩展字段元定义
    /// </summary>
    public abstract class EntityMeta
    {
        /// <summary>
        /// 属性名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 列名称
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// 数据类型
        /// </summary>
        public DataType DataType { get; set; }

        /// <summary>
        /// 列长度
        /// </summary>
        public int ColumnLength { get; set; }
    }

    /// <summary>
    /// 联系人元定义
    /// </summary>
    public class ContactMeta : EntityMeta
    {
    }

    /// <summary>
    /// 公司元定义
    /// </summary>
    public class CompanyMeta : EntityMeta
    {
    }

    /// <summary>
    /// 项目元定义
    /// </summary>
    public class ProjectMeta : EntityMeta
    {
    }

    /// <summary>
    /// 机会元定义
    /// </summary>
    public class OpportunityMeta : EntityMeta
    {
    }

    /// <summary>
    /// 活动元定义
    /// </summary>
    public class TaskMeta : EntityMeta
    {
    }

    /// <summary>
    /// 扩展字段数据类型
    /// </summary>
    public enum DataType
    {
        FormulaDecimal,
        FormulaString,
        Number,
        Currency,
        PickList,
        Lookup,
        Checkbox,
        ReferenceDetail,
        Date,
        DateTime,
        新增文本,
        新增多行文本,
        Percent,
        Email,
        Text,
        MultiSelectPickList
    }

    /// <summary>
    /// 公司元定义服务
    /// </summary>
    public interface ICompanyMetaService
    {
        IList<CompanyMeta> LoadAll(bool includeRemoved);
    }

    /// <summary>
    /// 联系人元定义服务
    /// </summary>
    public interface IContactMetaService
    {
        IList<ContactMeta> LoadAll(bool includeRemoved);
    }

    /// <summary>
    /// 项目元定义服务
    /// </summary>
    public interface IProjectMetaService
    {
        IList<ProjectMeta> LoadAll(bool includeRemoved);
    }

    /// <summary>
    /// 机会元定义服务
    /// </summary>
    public interface IOpportunityMetaService
    {
        IList<OpportunityMeta> LoadAll(bool includeRemoved);
    }

    /// <summary>
    /// 活动元定义服务
    /// </summary>
    public interface ITaskMetaService
    {
        IList<TaskMeta> LoadAll(bool includeRemoved);
    }
}
