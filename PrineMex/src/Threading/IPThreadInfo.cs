/*
 * Holds the address one worker thread is scanning, together with that thread's number and name;
 * GetThreadId gives the number as zero-padded text.
 */
using PrineMex.Utilities.BaseClasses;

namespace PrineMex.Threading;
public class IPThreadInfo
{
    private IpAddressToScan _NewScanIp;
    private int _ThreadId;
    private string _ThreadName;
    
    public IPThreadInfo() { }
    public IpAddressToScan NewScanIp
    {
        get { return _NewScanIp; }
        set { _NewScanIp = value; }
    }
    public int ThreadId
    {
        get { return _ThreadId; }
        set { _ThreadId = value; }
    }
    public string ThreadName
    {
        get { return _ThreadName; }
        set { _ThreadName = value; }
    }
    /// <summary>
    /// Pads to at least three characters: 7 gives "007", 42 gives "042", and 1234 stays "1234".
    /// </summary>
    public string GetThreadId()
    {
        switch (ThreadId.ToString().Length)
        {
            case 1: return "00" + ThreadId.ToString();
            case 2: return "0" + ThreadId.ToString();
            default: return ThreadId.ToString();
        }
    }
}
