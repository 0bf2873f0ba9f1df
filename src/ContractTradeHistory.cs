/*
 * Collects one exchange's trade fills by calling readContract for every symbol in the union of the
 * known symbols and the catalog. Each call appends to one shared list. A catalog failure is logged
 * and noted in Problem, and the known symbols are still queried. Contracts that throw
 * HistoryContractUnavailableException are skipped. Any other failure stops the loop, and the fills
 * gathered so far are still returned, newest first.
 */
using System.IO;

namespace bianokxnew;

/// <summary>成交历史是事实记录；可选目录补充无持仓品种，不覆盖已有成交。</summary>
internal sealed record ContractTradeHistory(IReadOnlyList<TradeFill> Fills,
    int Checked, int Total, bool OfficialCatalog, string? Problem)
{
    internal static async Task<ContractTradeHistory> ReadAsync(
        string exchange, IEnumerable<string> known,
        Func<CancellationToken, Task<string[]>> readCatalog,
        Func<string, List<TradeFill>, CancellationToken, Task> readContract,
        CancellationToken token, IProgress<(int Checked, int Total)>? progress)
    {
        string[] catalog = [];
        string? problem = null;
        try
        {
            // When the token is cancelled, the catch filter lets the exception leave ReadAsync
            // instead of being recorded.
            catalog = await readCatalog(token);
            if (catalog.Length == 0)
                problem = "官方目录未返回可查询的 USDT 永续";
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            problem = "官方目录不可用";
            Logger.Log(exchange + " 成交历史读取合约目录失败：" + ex.Message);
        }
        // Ordinal distinct keeps the known symbols first. For example, known [A,B] and catalog
        // [B,C] give [A,B,C], so Total is 3.
        string[] symbols = known.Concat(catalog).Distinct(StringComparer.Ordinal)
            .ToArray();
        if (symbols.Length == 0)
            throw new InvalidDataException(exchange + " 没有可查询的 USDT 永续合约。");
        var fills = new List<TradeFill>();
        int checkedCount = 0;
        // Progress is reported at 0, then after every 20th successful contract. With 45 symbols it
        // reports 0, 20 and 40.
        progress?.Report((checkedCount, symbols.Length));
        foreach (string symbol in symbols)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                await readContract(symbol, fills, token);
                // Only successful contracts are counted, so skipped unavailable ones leave Checked
                // below Total.
                checkedCount++;
                if (checkedCount % 20 == 0)
                    progress?.Report((checkedCount, symbols.Length));
            }
            catch (HistoryContractUnavailableException)
            {
                // ??= keeps any earlier problem, such as a catalog message.
                problem ??= "部分合约已无法查询";
            }
            catch (Exception ex)
            {
                // Fills that readContract appended before it threw stay in the shared list.
                problem = token.IsCancellationRequested ? "查询超时或已取消"
                    : ex.Message;
                Logger.Log($"{exchange} 全品种成交查询中止于 {symbol}：{problem}");
                break;
            }
        }
        return new ContractTradeHistory(fills.OrderByDescending(fill => fill.Time)
                .ToArray(), checkedCount, symbols.Length, catalog.Length != 0,
            problem);
    }
}

internal sealed class HistoryContractUnavailableException(string message)
    : IOException(message);

internal sealed class HistoryPaginationException(TradeFill[] partialFills)
    : IOException("成交记录分页超出上限，结果不完整。")
{
    internal TradeFill[] PartialFills { get; } = partialFills;
}

/// <summary>
/// The history tab's query: the two legs, whether every contract of the two venues is read, and
/// how many days back.
/// </summary>
internal sealed record HistoryRequest(PerpetualInstrument First, PerpetualInstrument Second, bool All, int Days);
