namespace GARRETRA.BI.StoredProcessService.OutputParameters
{
  /// <summary>
  /// Implicit values 0 to 5; reordering members changes any persisted numeric value.
  /// </summary>
  public enum OutputParameterType
  {
    Date,
    Double,
    Integer,
    Time,
    TimeStamp,
    String
  }
}
