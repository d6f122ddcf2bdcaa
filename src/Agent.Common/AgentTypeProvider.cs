/*
 * Supplies the fixed agent type string, "Linux", that goes into device registration.
 */
namespace Agent.Common.Configuration;

public class AgentTypeProvider
{
    public string AgentType => "Linux";
}
