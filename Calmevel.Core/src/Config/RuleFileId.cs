/*
 * Six rule file identifiers with fixed values 0 to 5, a site list and an IP list for each of three
 * prefixes.
 */
namespace Calmevel.Core.Config;

public enum RuleFileId
{
    IrSite = 0,
    IrIp = 1,
    RuSite = 2,
    RuIp = 3,
    CnSite = 4,
    CnIp = 5
}
