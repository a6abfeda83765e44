namespace AemCompanionCommon
{
  using Newtonsoft.Json.Linq;
  using System;

  /// <summary>
  /// Represents metadata for a sync progress event
  /// </summary>
  public class SyncEventArgs : EventArgs
  {
    /// <summary>
    /// instantiates a new and empty event
    /// </summary>
    public SyncEventArgs()
    {
      // Defaults keep every optional property non-null, so a message without a field still yields
      // an empty string or empty array.
      File = "";
      Method = "";
      Error = "";
      Files = new string[0];
    }

    /// <summary>
    /// instantiates a new event with content
    /// </summary>
    /// <param name="info"></param>
    public SyncEventArgs(dynamic info)
      : this()
    {
      // The event field is required; if the payload lacks it, the binder exception escapes the
      // constructor.
      Event = info.@event;

      //try to get optional properties
      try
      {
        // Each optional field is read in its own try so a missing one keeps its default and does
        // not skip the fields after it.
        File = info.file;
      }
      catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

      try
      {
        Method = info.method;
      }
      catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

      try
      {
        Error = info.err;
      }
      catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

      try
      {
        // A JavaScript array arrives as object[], so each of its items is converted to a string.
        Files = Array.ConvertAll((object[])info.files, file => file.ToString());
      }
      catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
    }

    /// <summary>
    /// The event being recieved (start, error, modify, etc)
    /// </summary>
    public string Event { get; set; }

    /// <summary>
    /// The file affected
    /// </summary>
    public string File { get; set; }

    /// <summary>
    /// The method calling
    /// </summary>
    public string Method { get; set; }

    /// <summary>
    /// The error (if applicable)
    /// </summary>
    public string Error { get; set; }

    /// <summary>
    /// The files (if applicable)
    /// </summary>
    public string[] Files { get; set; }
  }
}
