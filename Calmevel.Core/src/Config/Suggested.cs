/*
 * Three suggested outcomes, direct, proxy or block, with fixed values 0 to 2.
 */
namespace Calmevel.Core.Config;

public enum Suggested
{
    Direct = 0,
    Proxy = 1,
    Block = 2
}
