/// <summary>
/// Callback signature taking a sender and a PositionEventArgs payload, returning nothing.
/// </summary>
internal delegate void TokenChangedHandler(object sender, PositionEventArgs e);
