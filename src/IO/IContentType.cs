/*
 * Exposes a read-only content type string that implementing types supply.
 */
namespace GARRETRA.BI.StoredProcessService.IO
{
  public interface IContentType
  {
    // Properties
    string ContentType { get; }
  }
}
