namespace PrineMex.Domain.Lec.Enums
{
  public enum CloudConfigurationStatus { NotLinked, Pending, Verified, Limited, Revoked }
}

namespace PrineMex.Domain.Lec
{
  /// <summary>
  /// This installation's link to the cloud.
  /// </summary>
  public class CloudConfiguration
  {
    public string Server { get; set; }
    public Enums.CloudConfigurationStatus Status { get; set; }
  }
}
