namespace AemCompanionCommon
{
  /// <summary>
  /// Event args for defining which AEM Companion dialog requested to be shown and whether it should be toggled or just shown
  /// </summary>
  public class ToggleDialogEventArgs
  {
    /// <summary>
    /// Instantiates empty and non-toggle args
    /// </summary>
    public ToggleDialogEventArgs()
    {
      DialogName = null;
      ShowDialog = false;
    }

    /// <summary>
    /// Instantiates args with the given content
    /// </summary>
    /// <param name="info"></param>
    public ToggleDialogEventArgs(dynamic info)
    {
      // Both fields are required; a missing name or show throws from the binder, and show must
      // convert to bool.
      DialogName = info.name;
      ShowDialog = info.show;
    }

    /// <summary>
    /// The name of the dialog to toggle
    /// </summary>
    public string DialogName { get; set; }

    /// <summary>
    /// True to show the dialog or trigger a shutdown if already shown
    /// </summary>
    public bool ShowDialog { get; set; }
  }
}
