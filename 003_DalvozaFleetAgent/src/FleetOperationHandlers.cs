namespace Dalvoza.Fleet.Agent;

/// <summary>
/// One operation the server may ask the agent to perform.
/// </summary>
public interface IFleetOperationHandler
{
    /// <summary>The operation name the server uses to request this handler's work.</summary>
    string Operation { get; }

    /// <summary>
    /// Performs the operation and returns a plain-text result string.
    /// </summary>
    Task<string> ExecuteAsync(CancellationToken cancellationToken);
}

/// <summary>
/// An operation that takes server-supplied parameters.
/// </summary>
public interface IFleetParameterizedOperationHandler : IFleetOperationHandler
{
    /// <summary>
    /// Parameters reach the handler as one raw string, and any parsing is the implementation's job.
    /// This overload sits alongside the parameterless ExecuteAsync inherited from
    /// IFleetOperationHandler.
    /// </summary>
    Task<string> ExecuteAsync(string parameters, CancellationToken cancellationToken);
}
