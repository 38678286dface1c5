/*
 * Keeps every value of an extension object, built-in or custom, in one string-keyed dictionary
 * exposed as Extensions. Id, IsRemoved and Timestamp are typed views over fixed keys in that same
 * dictionary: setting one writes its key, and reading one goes through GetValue. A slot that has
 * never been set therefore reads as the type's default. Each subclass adds only ObjectName, a
 * fixed name that differs per kind.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Extension
{
    /// <summary>
    /// 扩展属性对象
    /// </summary>
    public abstract class ObjectExtension
    {
        /// <summary>
        /// 删除标记属性名称
        /// </summary>
        public const string IsRemovedPropertyName = "IsRemoved";

        /// <summary>
        /// 时间戳属性名称
        /// </summary>
        public const string TimestampPropertyName = "Timestamp";

        /// <summary>
        /// Private, yet still listed in BuildInPropertyNames, which therefore holds three names.
        /// </summary>
        private const string IdPropertyName = "Id";

        /// <summary>
        /// 内置属性名称
        /// </summary>
        public static readonly IList<string> BuildInPropertyNames = new[] { IdPropertyName, IsRemovedPropertyName, TimestampPropertyName };

        /// <summary>
        /// Readonly, so one dictionary serves for the object's whole life. Extensions hands out
        /// this instance itself, so callers add and clear keys in place.
        /// </summary>
        private readonly IDictionary<string, object> _extensions = new Dictionary<string, object>();

        /// <summary>
        /// 扩展属性值，即NHibernate存储的动态实体
        /// </summary>
        public IDictionary<string, object> Extensions
        {
            get
            {
                return _extensions;
            }
        }

        /// <summary>
        /// 映射的实体名称
        /// </summary>
        public abstract string ObjectName { get; }

        /// <summary>
        /// 扩展属性对象标识
        /// </summary>
        public Guid Id
        {
            // An object fresh from New reads Guid.Empty here until an Id is set.
            get { return GetValue<Guid>(IdPropertyName); }
            set { _extensions[IdPropertyName] = value; }
        }

        /// <summary>
        /// 是否已删除
        /// </summary>
        public bool IsRemoved
        {
            // Unset, this reads false, which is how a row that has never been deleted appears.
            get { return GetValue<bool>(IsRemovedPropertyName); }
            set { _extensions[IsRemovedPropertyName] = value; }
        }

        /// <summary>
        /// 时间戳
        /// </summary>
        public DateTime Timestamp
        {
            get { return GetValue<DateTime>(TimestampPropertyName); }
            set { _extensions[TimestampPropertyName] = value; }
        }

        private TValue GetValue<TValue>(string name)
        {
            // A slot that is missing or null reads as the type's default.
            object value;
            // The cast unboxes, so the stored value must be of exactly TValue. For example, an Id
            // slot holding a string throws InvalidCastException instead of reading as Guid.Empty.
            return _extensions.TryGetValue(name, out value) && value != null ? (TValue)value : default(TValue);
        }
    }

    /// <summary>
    /// 联系人扩展属性
    /// </summary>
    public class ContactExtension : ObjectExtension
    {
        public override string ObjectName
        {
            // Each kind returns its own fixed name, which is the only thing the subclasses add.
            get { return "ContactExtension"; }
        }
    }

    /// <summary>
    /// 公司扩展属性
    /// </summary>
    public class CompanyExtension : ObjectExtension
    {
        public override string ObjectName
        {
            get { return "CompanyExtension"; }
        }
    }

    /// <summary>
    /// 项目扩展属性
    /// </summary>
    public class ProjectExtension : ObjectExtension
    {
        public override string ObjectName
        {
            get { return "ProjectExtension"; }
        }
    }

    /// <summary>
    /// 机会扩展属性
    /// </summary>
    public class OpportunityExtension : ObjectExtension
    {
        public override string ObjectName
        {
            get { return "OpportunityExtension"; }
        }
    }

    /// <summary>
    /// 活动扩展属性
    /// </summary>
    public class TaskExtension : ObjectExtension
    {
        public override string ObjectName
        {
            get { return "TaskExtension"; }
        }
    }
}
