/*
 * Reads SNMP v1 and v2 values from one agent through SnmpSharpNet's SimpleSnmp, creating a new
 * client for each call from the stored address, port and community string. Get sends every
 * requested OID in one request. For v2, when that request returns null, Get asks for each OID on
 * its own and records each miss as a null entry. GetBulk walks a subtree with repeated v2 bulk
 * requests, each starting from the last OID of the previous response, and keeps only OIDs under
 * the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrineMex.Domain;
using PrineMex.Logging;
using PrineMex.Utilities.ELinq;
using SnmpSharpNet;

namespace PrineMex.SnmpScanning;

public class SnmpV1V2Provider : SnmpProvider
{
    private readonly SnmpVersion _version;
    /// <summary>
    /// Passed to SimpleSnmp as the community; Get appends "@" and the context to it when a context
    /// is given.
    /// </summary>
    private readonly string _password;
    private readonly string _ip;
    private readonly int _port;

    public SnmpV1V2Provider(SnmpVersion version, string ip, string password, int timeout = 4000, int port = 161)
        : base(timeout)
    {
        _version = version;
        _ip = ip;
        _password = password;
        _port = port;
    }

    public override SnmpVersion Version
    {
        get { return _version; }
    }

    public override Dictionary<Oid, AsnType> Get(Pdu pdu, string context = "")
    {
        // A non-blank context is added to the community, so "public" with context "vlan10" is sent
        // as "public@vlan10"; a blank context sends the community alone.
        var snmp = new SimpleSnmp(_ip, _port, string.IsNullOrWhiteSpace(context) ? _password : _password + "@" + context)
                       {
                           Timeout = Timeout
                       };

        Logger.LogSection(LogSection.NONE, 
            LogLevel.Trace,
            $"Performing an SNMP request. SNMP Version: {Version}, OID's: {string.Join(", ", pdu.VbList.Select(e => e.Oid.ToString()))}");

        Dictionary<Oid, AsnType> res = snmp.Get(Version, pdu);
        // A non-null batch result is returned as it is; for v1 a null result is also returned, so
        // only v2 reaches the per-OID fallback.
        if (res != null || _version == SnmpVersion.Ver1)
        {
            return res;
        }

        // found stays false unless at least one single-OID request answers, so a fully failed
        // fallback still returns null, just like the failed batch.
        bool found = false;
        res = new Dictionary<Oid, AsnType>();
        // One clone is reused and refilled with a single binding per pass: for OIDs A, B and C
        // where only A answers, the result is {A: value, B: null, C: null}.
        var pduClone = (Pdu) pdu.Clone();
        foreach (Vb vb in pdu)
        {
            pduClone.VbList.Clear();
            pduClone.VbList.Add(vb);

            Logger.LogSection(LogSection.NONE,
                              LogLevel.Trace,
                              $"Performing an SNMP fallback request. SNMP Version: {Version}, OID's: {string.Join(", ", pdu.VbList.Select(e => e.Oid.ToString()))}");

            Dictionary<Oid, AsnType> subres = snmp.Get(Version, pduClone);
            // The key is checked because a non-null reply may still lack the OID that was asked
            // for.
            if (subres != null && subres.ContainsKey(vb.Oid))
            {
                res.Add(vb.Oid, subres[vb.Oid]);
                found = true;
            }
            else
            {
                res.Add(vb.Oid, null);
            }
        }

        return found ? res : null;
    }

    public override bool Valid
    {
        get
        {
            var snmp = new SimpleSnmp(_ip, _port, _password)
                           {
                               Timeout = Timeout
                           };
            // Validation uses the community without any context suffix.
            return snmp.Valid;
        }
    }

    /// <summary>
    /// Always uses v2 bulk requests, whatever version this provider was built with.
    /// </summary>
    public override Dictionary<Oid, AsnType> GetBulk(string root, int expectedSize = 20)
    {
        var currentRoot = root;
        var previousCount = 0;
        Dictionary<Oid, AsnType> results = [];

        var taskId = Guid.NewGuid();

        var snmp = new SimpleSnmp(_ip, _port, _password);

        Logger.LogSection(
            LogSection.NONE,
            LogLevel.Trace,
            $"Starting Bulk retrieval for $root {root} with expected size of {expectedSize}. TaskId:{taskId}");

        do
        {
            // The count is taken before each request, and the loop stops when a round adds nothing
            // or the total reaches expectedSize. With expectedSize 20, rounds adding 12 and then
            // 10 stop at 22; a round whose entries all fall outside the root adds nothing and ends
            // the walk.
            previousCount = results.Count;
            var res = snmp.GetBulk([currentRoot], SnmpVersion.Ver2);

            if (res?.Count > 0)
            {
                // The next start point comes from the last entry of the unfiltered response, so
                // the walk advances even when that entry lies outside the root.
                currentRoot = res.Last().Key.ToString();
                
                // Only OIDs under root pass, not a sibling such as root's tenth neighbour.
                res = res.Where(e => e.Key.ToString().StartsWith(root + ".")).ToDictionary(e => e.Key, e => e.Value);
                results.AddRange(res, true);
            }
        }
        while (results.Count < expectedSize && previousCount < results.Count);
        // Repeat while under expected size and we receive new results after last attempt

        Logger.LogSection(
            LogSection.NONE,
            LogLevel.Trace,
            $"Finished Bulk retrieval with {results.Count} elements found. TaskId:{taskId}");

        return results;
    }
}
