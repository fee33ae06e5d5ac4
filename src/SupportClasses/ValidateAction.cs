/*
 * Declares validation actions as bit flags that can be combined with bitwise OR.
 */
using System;

namespace GARRETRA.BI.StoredProcessService.SupportClasses
{
  /// <summary>
  /// Unknown is zero, so it means that no action bit is set.
  /// </summary>
  [Flags]
  public enum ValidateAction
  {
    // uses values of following form: 2^N
    Unknown = 0,
    Ignore = 1,
    NullValueNotAllowed = 2, // == 2^1
    EmptyStringNotAllowed = 4, // == 2^2
    SupplementalValidationTable = 536870912, // == 2^29
    UseCustomValidator = 1073741824 // == 2^30
  }
}
