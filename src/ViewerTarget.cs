/*
 * Holds a host, port and password that are set once in the constructor and cannot change
 * afterwards; host and port are not checked.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.ServiceProcess;
using System.Management;
using System.Security.Cryptography.X509Certificates;

namespace ClearRemote;

internal sealed class ViewerTarget
{
    public readonly string Host;
    public readonly int Port;
    public readonly string Password;

    public ViewerTarget(string host, int port, string password)
    {
        Host = host;
        Port = port;
        // A null password is stored as an empty string, so Password is never null.
        Password = password ?? "";
    }
}
