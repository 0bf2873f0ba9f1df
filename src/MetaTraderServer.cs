using System.Collections.Concurrent;
using System.Net.Sockets;

namespace bianokxnew;

internal sealed record MetaTraderServer(string Company, string Name, string Host, int Port)
{
    public string Display => $"{Name}  ·  {(Host.Contains(':') ? $"[{Host}]" : Host)}:{Port}  ·  {Company}";
}
