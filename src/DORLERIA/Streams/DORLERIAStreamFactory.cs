/*
 * Opens the content of a Change or an IStreamContent as a read-only Stream and reads a Change's
 * content fully into a byte array. Directed content is first resolved to its current revision.
 * Dynamic content then supplies its own stream, while other content has its Source parsed as a
 * locator and wrapped in a read-only DORLERIAStream.
 */
using DORLERIA.Changes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Security.Context;

namespace DORLERIA.Streams
{
  public static class DORLERIAStreamFactory
  {
    public static Stream OpenFile(this Change element, IRepositoryBindingSource bs = null, ISecurityContext security = null)
    {
      Stream result;
      object value = element.Content;
      if (value is IStreamContent content)
      {
        // Only Change content that is an IStreamContent can be opened; anything else throws
        // ArgumentException.
        result = OpenFile(content, bs, security);
      }
      else
      {
        throw new ArgumentException("E4395-06: stream content required.");
      }
      return result;
    }

    public static Stream OpenFile(this IStreamContent content, IRepositoryBindingSource bs = null, ISecurityContext security = null)
    {
      Stream result;

      // Re-map current revision. 
      if (content is IDirectedStreamContent dc)
      {
        // Resolved before the checks below, so dispatch uses the current revision's type.
        content = dc.Current;
      }

      // Process supported content.
      if (content is IDynamicStreamContent ds)
      {
        result = ds.GetContent();
      }
      else if (content != null && LocatorFormatter.FromSourceString(content.Source, null) is IStreamLocator locator)
      {
        // Read-only, with the caller's bindings and security applied. Content whose Source does
        // not parse to a locator falls through to NotSupportedException.
        result = new DORLERIAStream(locator: locator, forreadonly: true, bindingsource: bs) { Security = security };
      }
      else
      {
        throw new NotSupportedException("E4384-10: stream content [" + content + "] not supported.");
      }
      return result;
    }

    public static byte[] ReadFileContent(this Change item)
    {
      // A null item throws InvalidOperationException rather than ArgumentNullException.
      item = item ?? throw new InvalidOperationException("E4957-13: missing argument.");
      byte[] result;
      // Opened with no bindings and no security, so repositories are asked anonymously.
      using (Stream s = item.OpenFile())
      {
        using (MemoryStream sbuffer = new MemoryStream())
        {
          s.CopyTo(sbuffer);
          result = sbuffer.ToArray();
        }
      }
      return result;
    }

    public static async Task<byte[]> ReadFileBytesAsync(this Change item, 
      IRepositoryBindingSource bs = null, ISecurityContext security = null)
    {
      byte[] content;
      using (Stream s = item.OpenFile(bs, security))
      {
        using (MemoryStream sbuffer = new MemoryStream())
        {
          // Copies asynchronously; for a DORLERIAStream this runs through its ReadAsync bridge.
          await s.CopyToAsync(sbuffer);
          content = sbuffer.ToArray();
        }
      }
      return content;
    }
  }
}
