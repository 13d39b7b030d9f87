/*
 * Tests for the SNMP v1/v2c and v3 providers, checking answers, missing OIDs, bulk walks, failure
 * logging and timeouts. Get builds the GET request each test sends. Log captures what the service
 * writes to the console. Tests run one at a time, so Log's swap of the process-wide Console.Out
 * captures only the running test's output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PrineMex.SnmpScanning;
using SnmpSharpNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Both providers against the snmpd that .ci/run starts on 127.0.0.1:161 from tests/snmpd.conf.
/// </summary>
public class SnmpTests
{
  private static readonly Oid SysName = new("1.3.6.1.2.1.1.5.0");
  private static readonly Oid SysDescr = new("1.3.6.1.2.1.1.1.0");
  /// <summary>
  /// The tests expect the agent to have no value at this OID.
  /// </summary>
  private static readonly Oid Missing = new("1.3.6.1.2.1.1.99.0");

  private static Pdu Get(params Oid[] oids)
  {
    var pdu = new Pdu(PduType.Get);
    // Each OID becomes a varbind with no value, because a GET request carries only the names it
    // asks for.
    pdu.VbList.AddRange(oids.Select(oid => new Vb(oid)));
    return pdu;
  }

  /// <summary>
  /// What the service logs while action runs.
  /// </summary>
  public static string Log(Action action)
  {
    var log = new StringWriter();
    var console = Console.Out;
    Console.SetOut(log);
    try
    {
      action();
    }
    finally
    {
      // Restoring in finally means a failing assertion inside action still puts the real console
      // back, so later output doesn't go into a discarded writer.
      Console.SetOut(console);
    }
    return log.ToString();
  }

  [Fact]
  public void V2cGetAnswersEachOid()
  {
    var provider = new SnmpV1V2Provider(SnmpVersion.Ver2, "127.0.0.1", "public", 2000);
    Assert.True(provider.Valid);
    var answer = provider.Get(Get(SysName, SysDescr));
    Assert.Equal(Environment.MachineName, answer[SysName].ToString());
    Assert.Contains("Linux", answer[SysDescr].ToString());
  }

  [Fact]
  public void MissingOidIsNullInV1AndANullValueInV2c()
  {
    // In v1 a missing OID makes the whole answer null. In v2c it becomes a null value for that OID
    // only, and the other OIDs are still answered.
    Assert.Null(new SnmpV1V2Provider(SnmpVersion.Ver1, "127.0.0.1", "public", 2000).Get(Get(Missing)));
    var answer = new SnmpV1V2Provider(SnmpVersion.Ver2, "127.0.0.1", "public", 2000).Get(Get(SysName, Missing));
    Assert.NotNull(answer[SysName]);
    Assert.Null(answer[Missing]);
  }

  [Fact]
  public void GetBulkWalksTheInterfaceTableAndStops()
  {
    var table = new SnmpV1V2Provider(SnmpVersion.Ver2, "127.0.0.1", "public", 2000).GetBulk("1.3.6.1.2.1.2.2", 1000);
    Assert.Contains(new Oid("1.3.6.1.2.1.2.2.1.2.1"), table.Keys);
    // Every key must lie under the table's prefix, which shows the walk stops at the end of the
    // subtree instead of running into the next one.
    Assert.All(table.Keys, oid => Assert.StartsWith("1.3.6.1.2.1.2.2.", oid.ToString()));
    // tcpRtoAlgorithm's walk keeps only its own value, not its tenth neighbour tcpInSegs.
    var scalar = new SnmpV1V2Provider(SnmpVersion.Ver2, "127.0.0.1", "public", 2000).GetBulk("1.3.6.1.2.1.6.1", 1000);
    Assert.Equal([new Oid("1.3.6.1.2.1.6.1.0")], scalar.Keys);
  }

  [Theory]
  [InlineData("shauser", AuthenticationDigests.SHA1, PrivacyProtocols.Aes)]
  [InlineData("md5user", AuthenticationDigests.MD5, PrivacyProtocols.Des)]
  // A DES setting for an AES user gets its answer through the CFB fallback.
  [InlineData("shauser", AuthenticationDigests.SHA1, PrivacyProtocols.Des)]
  public void V3GetIsAuthenticatedAndEncrypted(string user, AuthenticationDigests digest, PrivacyProtocols privacy)
  {
    using var provider = new SnmpV3Provider("127.0.0.1", user, "authpass123", "privpass123", "", 2000, digest, privacy);
    Assert.True(provider.Valid);
    Assert.Equal(Environment.MachineName, provider.Get(Get(SysName))[SysName].ToString());
  }

  [Theory]
  [InlineData("shauser", "wrongpass123", "privpass123", "The authentication password or protocol is wrong")]
  // snmpd drops a request it can't decrypt, so a wrong privacy password gets no report: the
  // provider tries the CFB variant and comes back.
  [InlineData("shauser", "authpass123", "wrongpass123", "CFB fallback also failed for 127.0.0.1. Restoring original protocol")]
  [InlineData("nouser", "authpass123", "privpass123", "does not know this SNMPv3 user")]
  public void V3FailureGivesNothingAndLogsTheReport(string user, string authPassword, string privacyPassword, string reportText)
  {
    // The 500 ms timeout keeps the failing cases short, since some of them wait for answers that
    // never come.
    using var provider = new SnmpV3Provider("127.0.0.1", user, authPassword, privacyPassword, "", 500, AuthenticationDigests.SHA1, PrivacyProtocols.Aes);
    var log = Log(() => Assert.Empty(provider.Get(Get(SysName))));
    // Passing the log as the message means a failed check shows everything that was logged.
    Assert.True(log.Contains(reportText), log);
  }

  [Fact]
  public void NothingAnswersOnASilentPortWithinTheTimeout()
  {
    var clock = Stopwatch.StartNew();
    // Port 1161 is expected to have no agent, so each provider must give up on its own timeout.
    Assert.False(new SnmpV1V2Provider(SnmpVersion.Ver2, "127.0.0.1", "public", 500, 1161).Valid);
    Assert.Null(new SnmpV1V2Provider(SnmpVersion.Ver2, "127.0.0.1", "public", 500, 1161).Get(Get(SysName)));
    using var v3 = new SnmpV3Provider("127.0.0.1", "shauser", "authpass123", "privpass123", "", 500, AuthenticationDigests.SHA1, PrivacyProtocols.Aes, 1161);
    Assert.False(v3.Valid);
    Assert.Empty(v3.Get(Get(SysName)));
    // The 8000 ms limit checks that all the calls above end near their 500 ms timeouts instead of
    // hanging.
    Assert.True(clock.ElapsedMilliseconds < 8000);
  }
}
