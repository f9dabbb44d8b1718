/*
 * Cancelable event data for a medium being set for an on-demand data format; a null format or null
 * medium throws at construction.
 */
namespace ValviVan.Core
{
  using System;
  using System.ComponentModel;

  public class OnDemandDataMediumSetEventArgs : CancelEventArgs
  {
    public OnDemandDataMediumSetEventArgs(OnDemandDataFormat format, OnDemandDataMedium medium)
    {
      if(format == null)
      {
        throw new ArgumentNullException(nameof(format));
      }
      if(medium == null)
      {
        throw new ArgumentNullException(nameof(medium));
      }
      Format = format;
      Medium = medium;
    }

    /// <summary>
    /// Gets the format.
    /// </summary>
    public OnDemandDataFormat Format { get; }
    /// <summary>
    /// Gets the medium.
    /// </summary>
    public OnDemandDataMedium Medium { get; }
  }
}
