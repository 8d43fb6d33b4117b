/*
 * Local is the 0 member, so an unset engine reads Local.
 */
namespace Dalvoza.ViewModels;

public enum MachineInvestigatorEngine
{
    Local,
    AzureOpenAi
}
