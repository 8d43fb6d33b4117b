/*
 * Four enums numbered from 0 in declared order. In QuestionIntentKind and AdvisoryKind the 0
 * member is None, which is also the value of an unset field.
 */
namespace Dalvoza.Services.Agent;

public enum EvidenceAppetite
{
    KnowledgeOnly,
    Light,
    Focused,
    Broad
}

public enum QuestionForm
{
    Open,
    YesNo,
    Which,
    Why,
    When,
    HowMany,
    HowTo
}

public enum QuestionIntentKind
{
    None,
    Capability,
    OutOfScope,
    Injection,
    Continuation
}

public enum AdvisoryKind
{
    None,
    CollectionScript,
    FleetAutomation,
    FleetInventory,
    Teaching,
    DisableControl,
    DifferentMachineType
}
