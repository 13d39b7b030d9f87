/*
 * Performs SNMPv3 Get requests against one agent using a cached UdpTarget and
 * SecureAgentParameters. EnsureInitialized rebuilds these by engine discovery when discovery has
 * not succeeded yet or ValidateEngineTime fails. Get runs through GetV3 and GetV3Internal, which
 * resend once after engine-time or security reports, or always when configured. With DES or AES
 * privacy, a thrown SnmpException, a null result or a decryption-error report switches to
 * CFB_AES128, which stays in use once it works. Replies become OID-to-value maps, with reports,
 * error statuses and exceptions giving empty maps and too-big errors split per binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using PrineMex.Domain;
using PrineMex.Logging;
using PrineMex.Utilities;
using PrineMex.Utilities.SNMP;
using SnmpSharpNet;

namespace PrineMex.SnmpScanning;

public class SnmpV3Provider : SnmpProvider, IDisposable
{
    /// <summary>
    /// Report OIDs: the first three make GetV3Internal resend the request, and DecryptionError
    /// makes NeedsRetry ask for the CFB fallback.
    /// </summary>
    private static readonly Oid UnknownEngineId = new("1.3.6.1.6.3.15.1.1.4.0");
    private static readonly Oid NotInTimeWindow = new("1.3.6.1.6.3.15.1.1.2.0");
    private static readonly Oid UnknownSecurityName = new("1.3.6.1.6.3.15.1.1.3.0");
    private static readonly Oid DecryptionError = new("1.3.6.1.6.3.15.1.1.6.0");
    /// <summary>
    /// Read once for the type; when the setting equals 1, every request is sent twice.
    /// </summary>
    private static readonly bool AlwaysDoubleRequest = ConfigurationReader.GetIntSetting("SnmpV3AlwaysDoubleRequest") == 1;

    private readonly IPAddress _ip;
    private readonly int _port;

    private readonly string _login;
    private readonly string _authPassword;
    private readonly string _privacyPassword;
    private readonly AuthenticationDigests _authDigest;
    private readonly string _context;

    /// <summary>
    /// Not readonly because RetryGetV3WithCfb swaps it for the CFB protocol and may restore it.
    /// </summary>
    private PrivacyProtocols _privacyProtocol;
    /// <summary>
    /// Shared by all requests; EnsureInitialized replaces both objects together, and Dispose
    /// releases the target.
    /// </summary>
    private UdpTarget _target;
    private SecureAgentParameters _parameters;

    private bool _hasInit;
    private bool _isDisposed;
    /// <summary>
    /// Set only after a CFB retry succeeds; after that, ShouldRetryWithCfb returns false, so no
    /// further fallback is attempted.
    /// </summary>
    private bool _usingCfbFallback;

    public SnmpV3Provider(string ip, string login, string authPassword, string privacyPassword, 
                          string context, int timeout = 4000, AuthenticationDigests authDigest = AuthenticationDigests.Default,
                          PrivacyProtocols privacyProtocol = PrivacyProtocols.Default, int port = 161)
        : base(timeout)
    {
        _login = login;
        _authPassword = authPassword;
        _privacyPassword = privacyPassword;

        // IPAddress.Parse throws on text that is not an address, so construction fails before any
        // request is made.
        _ip = IPAddress.Parse(ip);
        _port = port;

        _privacyProtocol = privacyProtocol;
        _authDigest = authDigest;
        _context = context;

        Logger.LogSection(LogSection.SCAN_SNMP, LogLevel.Verbose, 
                          $"Scanning SNMPv3 for {ip} creating V3 provider with user={login}, " +
                          $"privacypassword={MaskPassword(privacyPassword)}, authpass={MaskPassword(authPassword)}, " +
                          $"privacyprotocol={_privacyProtocol}, authdigest={_authDigest}, context={_context}");
    }

    public override SnmpVersion Version
    {
        get { return SnmpVersion.Ver3; }
    }

    private static string MaskPassword(string password)
    {
        // Keeps only the length: "secret" becomes "******", and a blank or null password becomes
        // empty.
        return string.IsNullOrWhiteSpace(password) ? string.Empty : new string('*', password.Length);
    }

    /// <summary>
    /// Writes the credentials and the context onto the given parameters. Callers pass a Get context
    /// here as vlan, and a non-blank vlan replaces the configured context, so "10" becomes
    /// "vlan-10". When both are blank, the context is empty.
    /// </summary>
    private void InitializeParameters(SecureAgentParameters parameters, string vlan)
    {
        if (!string.IsNullOrWhiteSpace(vlan))
        {
            vlan = "vlan-" + vlan;
        }

        parameters.SecurityName.Set(_login);
        parameters.Authentication = _authDigest;
        parameters.AuthenticationSecret.Set(_authPassword);
        parameters.Privacy = _privacyProtocol;
        parameters.PrivacySecret.Set(_privacyPassword);

        var finalContext = string.IsNullOrWhiteSpace(vlan) ? _context : vlan;
        parameters.ContextName.Set(string.IsNullOrWhiteSpace(finalContext) ? string.Empty : finalContext);
    }

    private bool EnsureInitialized(string vlan)
    {
        // Cached state is reused only if an earlier discovery succeeded and the engine time still
        // validates; otherwise the target and parameters are rebuilt from scratch.
        if (_hasInit && _parameters != null && _parameters.ValidateEngineTime())
        {
            return true; // Engine have been initialized and keys have not expired
        }

        // The old target is disposed before it is replaced.
        _target?.Dispose();
        _target = new UdpTarget(_ip, _port, Timeout, 1);
        _parameters = new SecureAgentParameters();
        InitializeParameters(_parameters, vlan);

        Logger.LogSection(
            LogSection.NONE,
            LogLevel.Verbose,
            $"SNMPv3 engine discovery starting for {_ip} with Auth={_authDigest}, Privacy={_privacyProtocol}, Context='{_parameters.ContextName}'");

        // Storing the outcome in _hasInit makes a failed discovery repeat on the next call.
        _hasInit = _target.Discovery(_parameters);

        Logger.LogSection(
            LogSection.NONE,
            LogLevel.Verbose,
            $"SNMPv3 engine discovery {(_hasInit ? "succeeded" : "failed")} for {_ip}. EngineBoots: {_parameters.EngineBoots}, EngineTime: {_parameters.EngineTime}");

        // Restore cloned parameters from discovery and build keys
        InitializeParameters(_parameters, vlan);

        // Security keys are built only after a successful discovery.
        if (_hasInit)
        {
            _parameters.BuildCachedSecurityKeys();
        }

        return _hasInit;
    }

    /// <summary>
    /// Exceptions from GetV3, including those rethrown by the CFB retry, are logged and give an
    /// empty map, as does a null packet, so this method never returns null.
    /// </summary>
    public override Dictionary<Oid, AsnType> Get(Pdu pdu, string context = "")
    {
        SnmpV3Packet result;
        try
        {
            result = GetV3(pdu, context);
        }
        catch (Exception ex)
        {
            Logger.LogSection(LogSection.NONE, LogLevel.Verbose, ex, 
                              $"Error getting {pdu.VbList.FirstOrDefault()} from SNMPv3 on {_ip}");
            return new Dictionary<Oid, AsnType>();
        }

        if (result == null)
        {
            return new Dictionary<Oid, AsnType>();
        }

        if (result.Pdu.Type == PduType.Report)
        {
            var report = SNMPV3ReportError.TranslateError(result);
            var reportText = SnmpV3ErrorTranslator.MakeErrorHumanReadable(report);

            Logger.LogSection(LogSection.NONE, LogLevel.Verbose, 
                              $"Received report while getting {pdu.VbList.FirstOrDefault()} from SNMPv3 on {_ip}: {report}. {Environment.NewLine} {reportText}");
            return new Dictionary<Oid, AsnType>();
        }

        switch (result.Pdu.ErrorStatus)
        {
            // An error status of zero or less counts as success and falls through to Translate.
            case <= 0:
                break;
            // Status 1 is the standard tooBig error. A Get is split per binding, a GetBulk is
            // reissued as a GetNext, and any other type falls through to Translate.
            case 1:
                switch (pdu.Type)
                {
                    case PduType.Get:
                        return GetSplit(pdu, context);
                    case PduType.GetBulk:
                        // This changes the caller's PDU type before the same PDU is resent.
                        pdu.Type = PduType.GetNext;
                        return Get(pdu, context);
                }
                break;
            default:
                var err =
                    $"SNMP target {_ip} has returned error code {SnmpError.ErrorMessage(result.Pdu.ErrorStatus)} " +
                    $"on index {result.Pdu.ErrorIndex}: oid {(result.Pdu.VbList.Count > result.Pdu.ErrorIndex && result.Pdu.VbList[result.Pdu.ErrorIndex] != null ? result.Pdu.VbList[result.Pdu.ErrorIndex].ToString() : string.Empty)}";
                Logger.LogSection(LogSection.NONE, LogLevel.Verbose, err);
                return new Dictionary<Oid, AsnType>();
        }

        return Translate(result.Pdu.VbList);
    }

    /// <summary>
    /// Handles a too-big Get by sending one request per binding through Get, so each part gets the
    /// full retry and report handling. A single binding cannot be split, and a non-Get PDU with
    /// several bindings is not split; both give an empty map. With three bindings where only the
    /// second is still too big, the result holds the first and third.
    /// </summary>
    private Dictionary<Oid, AsnType> GetSplit(Pdu pdu, string context)
    {
        switch (pdu.VbList.Count)
        {
            case 0:
                // We don't expect this to ever happen. Avoid infinite recursion.
                Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                                  $"SNMP result on target {_ip} too big for empty PDU.");
                return new Dictionary<Oid, AsnType>();
            case 1:
                Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                                  $"SNMP result on target {_ip} too big for {pdu.VbList.FirstOrDefault()}.");
                return new Dictionary<Oid, AsnType>();
            default:
                
                if (pdu.Type != PduType.Get)
                {
                    Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                                      $"SNMP result on target {_ip} too big for empty PDU.");
                    return new Dictionary<Oid, AsnType>();
                }

                Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                                  $"SNMP result on target {_ip} too big, splitting the query.");

                var res = new Dictionary<Oid, AsnType>();
                foreach (var vb in pdu.VbList)
                {
                    var subPdu = new FixedPdu(new VbCollection { vb });
                    var subres = this.Get(subPdu, context);
                    // Empty sub-results are skipped, and later duplicate keys overwrite earlier
                    // ones.
                    if (subres == null || subres.Count == 0)
                    {
                        continue;
                    }
                    foreach (var e in subres)
                    {
                        res[e.Key] = e.Value;
                    }
                }
                return res;
        }
    }

    private SnmpV3Packet GetV3(Pdu pdu, string context)
    {
        // The context doubles as the vlan, so a discovery needed here uses this call's context.
        if (!EnsureInitialized(context))
        {
            return null;
        }

        // Parameters are reapplied on every call because the context may differ from the one used
        // when the cached engine was discovered.
        InitializeParameters(_parameters, context);

        SnmpV3Packet result;
        try
        {
            result = GetV3Internal(pdu, context);
        }
        catch (SnmpException ex) when (ShouldRetryWithCfb())
        {
            Logger.LogSection(LogSection.NONE, LogLevel.Verbose, ex,
                              $"SNMPv3 request threw for {_ip} with {_privacyProtocol}. Attempting CFB key expansion fallback.");
            return RetryGetV3WithCfb(pdu, context);
        }

        // A null result, or a report carrying the decryption-error OID, gets one CFB retry.
        if (NeedsRetry(result) && ShouldRetryWithCfb())
        {
            result = RetryGetV3WithCfb(pdu, context);
        }

        return result;
    }

    private SnmpV3Packet GetV3Internal(Pdu pdu, string context)
    {
        // The current Timeout is copied to the shared target on each request.
        _target.Timeout = Timeout;

        Logger.LogSection(
            LogSection.NONE,
            LogLevel.Trace,
            $"Performing an SNMP request for {_ip}. SNMP Version: {Version}, OID's: {string.Join(", ", pdu.VbList.Select(e => e.Oid.ToString()))}");

        var result = (SnmpV3Packet) _target.Request(pdu, _parameters);

        var checkTime = AlwaysDoubleRequest;

        if (result != null)
        {
            checkTime = checkTime || result.Pdu.VbList.ContainsOid(UnknownEngineId) ||
                               result.Pdu.VbList.ContainsOid(NotInTimeWindow) ||
                               result.Pdu.VbList.ContainsOid(UnknownSecurityName);
        }

        if (checkTime)
        {
            // Old (clock-drifted) or unknown (expired) engine, retry with synced engine time
            if (result != null && result.Pdu.Type == PduType.Report)
            {
                var report = SNMPV3ReportError.TranslateError(result);
                Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                                  $"SNMPv3 request returned Report for {_ip}: {report}. Retrying with synchronized engine time.");
            }
            // Credentials and context are written back onto the shared parameters before the
            // second send, and the second result replaces the first.
            InitializeParameters(_parameters, context);
            result = (SnmpV3Packet) _target.Request(pdu, _parameters);
        }
        return result;
    }

    private bool ShouldRetryWithCfb()
    {
        if (_usingCfbFallback)
        {
            return false;
        }

        // Only DES and AES have a fallback, and only until one fallback has succeeded; a failed
        // fallback leaves the flag clear, so a later call may try again.
        return _privacyProtocol == PrivacyProtocols.Des ||
               _privacyProtocol == PrivacyProtocols.Aes;
    }

    private PrivacyProtocols GetCfbFallbackProtocol()
    {
        // Both protocols map to CFB_AES128. The throwing branch is reached only if this is called
        // without ShouldRetryWithCfb's check.
        return _privacyProtocol switch
        {
            PrivacyProtocols.Des => PrivacyProtocols.CFB_AES128,
            PrivacyProtocols.Aes => PrivacyProtocols.CFB_AES128,
            _ => throw new InvalidOperationException($"Unexpected privacy protocol in CFB fallback: {_privacyProtocol}"),
        };
    }

    private SnmpV3Packet RetryGetV3WithCfb(Pdu pdu, string context)
    {
        var cfbProtocol = GetCfbFallbackProtocol();

        Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                          $"SNMPv3 request failed for {_ip} with {_privacyProtocol} key expansion. " +
                          $"Retrying with CFB key expansion ({cfbProtocol}).");

        var originalProtocol = _privacyProtocol;
        _privacyProtocol = cfbProtocol;
        // Clearing _hasInit forces a new discovery and new keys under the swapped protocol.
        _hasInit = false;

        try
        {
            if (!EnsureInitialized(context))
            {
                _privacyProtocol = originalProtocol;
                return null;
            }

            InitializeParameters(_parameters, context);
            var result = GetV3Internal(pdu, context);

            // A null reply or any report counts as a failure: the original protocol is restored,
            // and _hasInit is cleared so the next call rediscovers with it.
            if (result == null || result.Pdu.Type == PduType.Report)
            {
                Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                                  $"SNMPv3 CFB fallback also failed for {_ip}. Restoring original protocol.");
                _privacyProtocol = originalProtocol;
                _hasInit = false;
            }
            else
            {
                // After a success the CFB protocol stays in _privacyProtocol, and the flag
                // prevents a second fallback.
                _usingCfbFallback = true;
                Logger.LogSection(LogSection.NONE, LogLevel.Verbose,
                                  $"SNMPv3 CFB fallback succeeded for {_ip}. " +
                                  $"Using {cfbProtocol} for subsequent requests.");
            }

            return result;
        }
        catch
        {
            _privacyProtocol = originalProtocol;
            _hasInit = false;
            throw;
        }
    }

    /// <summary>
    /// Returns true for a null packet or a report carrying the decryption-error OID; normal
    /// responses and other reports return false.
    /// </summary>
    internal static bool NeedsRetry(SnmpV3Packet result)
    {
        if (result == null)
        {
            return true;
        }

        if (result.Pdu.Type != PduType.Report)
        {
            return false;
        }

        return result.Pdu.VbList.ContainsOid(DecryptionError);
    }

    /// <summary>
    /// Keeps the first value for a repeated OID and maps NoSuchObject and NoSuchInstance to null,
    /// so a missing OID still appears as a key with a null value.
    /// </summary>
    private static Dictionary<Oid, AsnType> Translate(VbCollection coll)
    {
        var translated = new Dictionary<Oid, AsnType>(coll.Count);

        foreach (var vb in coll)
        {
            if (translated.ContainsKey(vb.Oid))
            {
                continue;
            }

            if (vb.Value is NoSuchObject || vb.Value is NoSuchInstance)
            {
                translated.Add(vb.Oid, null);
            }
            else
            {
                translated.Add(vb.Oid, vb.Value);
            }
        }

        return translated;
    }

    public override bool Valid
    {
        get
        {
            // Under a FIPS-only crypto policy, MD5 authentication is rejected before any network
            // traffic.
            if (System.Security.Cryptography.CryptoConfig.AllowOnlyFipsAlgorithms &&
                _authDigest == AuthenticationDigests.MD5)
            {
                Logger.LogSection(LogSection.NONE, LogLevel.Error,
                                  $"SNMPv3 authentication configuration: {_authDigest} is invalid due to AllowOnlyFipsAlgorithms: {System.Security.Cryptography.CryptoConfig.AllowOnlyFipsAlgorithms}. FIPS enabled on this server.");
                return false;
            }

            try
            {
                // Runs discovery with its own parameters and its own disposable target, so the
                // cached target and _hasInit are left untouched; the blank vlan means the
                // configured context is used.
                var param = new SecureAgentParameters();
                InitializeParameters(param, string.Empty);
                using var target = new UdpTarget(_ip, _port, Timeout, 1);
                return target.Discovery(param);
            }
            catch (Exception ex)
            {
                Logger.LogSection(LogSection.NONE, LogLevel.Verbose, ex,
                                  $"Could not validate SNMPv3 on {_ip}");
                return false;
            }
        }
    }

    public override Dictionary<Oid, AsnType> GetBulk(string root, int expectedSize = 20)
    {
        return new Dictionary<Oid, AsnType>();
    }

    public void Dispose()
    {
        // The flag makes repeated calls do nothing.
        if (_isDisposed)
        {
            return;
        }

        _target?.Dispose();
        _target = null;
        _isDisposed = true;
    }
}
