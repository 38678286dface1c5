/*
 * Closes the generic ObjectExtensionDao over ContactExtension and adds no members of its own.
 */
using Spring.Data.NHibernate;

namespace PELDEBEX.ServerCluster.Extension
{
    public class ContactExtensionDao : ObjectExtensionDao<ContactExtension>, IContactExtensionDao, IObjectExtensionDao<ContactExtension>
    {
    }
}
