namespace ixvarel.Logger
{

/// <summary>
/// Represents the method that handles error, warning and information events.
/// </summary>
/// <param name="userData">User data passed by the caller.</param>
/// <param name="args">Event arguments.</param>
public delegate void ErrorEventHandler(object userData, ErrorEventArgs args);

}
