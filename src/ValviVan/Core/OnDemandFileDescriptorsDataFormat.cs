/*
 * Supplies the FileGroupDescriptorW format and, through coupled FileContents formats, one stream
 * per described file. Adding it to a data object also registers an entry format. A FileContents
 * request made with an index produces an index format, which reads from the descriptor list last
 * built by GetMedium. File contents are therefore only available once the descriptor medium has
 * been produced.
 */
namespace ValviVan.Core
{
  using ValviVan.Core.Utilities;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.InteropServices.ComTypes;

  public class OnDemandFileDescriptorsDataFormat : OnDemandDataFormat
  {
    public OnDemandFileDescriptorsDataFormat(bool addDataObjectItems) : base("FileGroupDescriptorW", TYMED.TYMED_HGLOBAL)
    {
      AddDataObjectItems = addDataObjectItems;
    }

    /// <summary>
    /// Filled through the out argument each time GetMedium builds descriptor bytes; it stays null
    /// until then.
    /// </summary>
    private IReadOnlyList<FileStreamDescriptor> _finalDescriptors;
    public bool AddDataObjectItems { get; }

    private class CFSTR_FILECONTENTSEntryFormat : OnDemandDataFormat
    {
      readonly OnDemandFileDescriptorsDataFormat _coupledFormat;

      public CFSTR_FILECONTENTSEntryFormat(OnDemandFileDescriptorsDataFormat coupledFormat)
        : base("FileContents", TYMED.TYMED_ISTREAM)
      {
        _coupledFormat = coupledFormat;
      }

      /// <summary>
      /// Any request whose format name equals FileContents gets a new index format bound to the
      /// same outer instance and carrying the requested index.
      /// </summary>
      protected internal override OnDemandDataFormat GetMatchingFormat(OnDemandDataFormat format)
      {
        if(format.Format == Format)
        {
          return new CFSTR_FILECONTENTSIndexFormat(_coupledFormat, format.Index);
        }
        return base.GetMatchingFormat(format);
      }
    }

    private class CFSTR_FILECONTENTSIndexFormat : OnDemandDataFormat
    {
      readonly OnDemandFileDescriptorsDataFormat _coupledFormat;
      readonly int _index;

      public CFSTR_FILECONTENTSIndexFormat(OnDemandFileDescriptorsDataFormat coupledFormat, int index)
        : base("FileContents", TYMED.TYMED_ISTREAM)
      {
        _coupledFormat = coupledFormat;
        _index = index;
      }

      public override OnDemandDataMedium GetMedium(OnDemandDataObject dataObject)
      {
        var descriptors = _coupledFormat._finalDescriptors;
        // Without built descriptors, or with an index outside them, the result is null; for
        // example, index 3 with two descriptors gives null.
        if(descriptors == null || _index < 0 || _index >= descriptors.Count)
        {
          return null;
        }
        return new OnDemandDataMedium(descriptors[_index].GetStream(true), true);
      }
    }

    protected internal override void OnAdded(OnDemandDataObject dataObject)
    {
      base.OnAdded(dataObject);
      dataObject.AddFormat(new CFSTR_FILECONTENTSEntryFormat(this));
    }

    public override OnDemandDataMedium GetMedium(OnDemandDataObject dataObject)
    {
      // A medium from the base class wins, and descriptors are built only when the base returns
      // null.
      var medium = base.GetMedium(dataObject);
      if(medium != null)
      {
        return medium;
      }
      var descriptors = GetDescriptors(dataObject);
      if(descriptors != null)
      {
        var bytes = ShellDataObjectFormat.BuildCFSTR_FILEDESCRIPTORWAsByteArray(descriptors, out _finalDescriptors);
        // An empty byte array counts as no medium, so null is returned.
        if(bytes != null && bytes.Length != 0)
        {
          return new OnDemandDataMedium(bytes);
        }
      }
      return null;
    }

    public virtual IEnumerable<FileStreamDescriptor> GetDescriptors(OnDemandDataObject dataObject)
    {
      if(dataObject == null)
      {
        throw new ArgumentNullException(nameof(dataObject));
      }
      // If AddDataObjectItems is false or there are no items, the result is an empty sequence;
      // null items are skipped.
      if(AddDataObjectItems && dataObject.Items != null)
      {
        return dataObject.Items.Where(i => i != null).Select(i => FileStreamDescriptor.FromIdList(i, null));
      }
      return Enumerable.Empty<FileStreamDescriptor>();
    }
  }
}
