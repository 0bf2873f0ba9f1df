/*
 * Declares the single asynchronous read of an account's equity in USDT.
 */
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

internal interface IPerpetualEquityVenue
{
    Task<decimal?> ReadUsdtEquityAsync(CancellationToken token);
}
