/*
 * Three groups a rule list can belong to, with fixed values 0 to 2.
 */
namespace Calmevel.Core.Config;

public enum RuleListGroup
{
    Regional = 0,
    Services = 1,
    Protection = 2
}
