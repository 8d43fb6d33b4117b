/*
 * Steps numbered from 0 in declared order. Off is 0 and is the unset value.
 */
namespace Dalvoza.ViewModels;

public enum AdvancedHuntingWalkthroughStep
{
    Off,
    SignIn,
    RunQuery,
    Policies,
    LoadPolicies,
    Compare,
    Done
}
