/*
 * Detected OS. For a family match made through ID_LIKE, ToString gives "Name (Ubuntu family)";
 * otherwise it gives "Name (Ubuntu)".
 */
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;

namespace Agent.Common.Models;

public record OsInfo(OsType Type, bool IsFamilyCompatible, string Name)
{
    public override string ToString() => IsFamilyCompatible ? $"{Name} ({Type} family)" : $"{Name} ({Type})";
}
