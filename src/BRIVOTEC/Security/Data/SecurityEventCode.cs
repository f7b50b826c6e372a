/*
 * Security event codes, from Unspecified at zero through certificate creation, certificate checks,
 * access-ticket events, and contingent certificate issue and acceptance.
 */
using Common;

namespace BRIVOTEC.Security.Data
{
    public enum SecurityEventCode
    {
        Unspecified = 0,
        NodeAuthCertCreate = 1,
        NodeValCertCreate = 2,
        AccessTicketCreate = 3,
        ClientCertCheck = 4,
        NodeCertCheck = 5,
        AccessTicketReceive = 6,
        NodeContingentCertIssued = 7,
        NodeContingentCertAccepted = 8,
    }
}
