/*
 * Closes the generic ObjectExtensionDao over CompanyExtension and adds no members of its own.
 */
using Spring.Data.NHibernate;

namespace PELDEBEX.ServerCluster.Extension
{
    public class CompanyExtensionDao : ObjectExtensionDao<CompanyExtension>, ICompanyExtensionDao, IObjectExtensionDao<CompanyExtension>
    {
    }
}
