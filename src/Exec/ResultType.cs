/*
 * Names seven distinct result kinds, including package, stream, status and WebDAV variants.
 */
namespace GARRETRA.BI.StoredProcessService.Exec
{
  public enum ResultType
  {
    ArchivePackage,
    Other,
    Status,
    Stream,
    TransientPackage,
    WebDAV,
    WebDAVPR
  }
}
