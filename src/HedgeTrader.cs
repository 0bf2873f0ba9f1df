/*
 * Keeps an on-disk journal of pending perpetual-contract operations so they can be recovered and
 * checked later. Records live in a legacy JSON file at the configured path and in one JSON file
 * per operation id, inside a sibling directory named after that file. Save writes each record
 * through a temp file and a move, and Read loads a record and rejects it if it has no attempts.
 * The scanning and finding methods read the journal through an optional account fingerprint, which
 * ForClearAccount derives. TryAcquirePair hands out exclusive per-instrument file locks that are
 * held until the returned lease is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

#nullable enable

namespace bianokxnew
{
    /// <summary>
    /// A null Id stands for the legacy single file at the configured path, not a journal entry.
    /// </summary>
    internal sealed record PerpetualPendingRecord(Guid? Id, PerpetualPendingOperation Operation);

    internal sealed class PerpetualOrderRecovery
    {
        private readonly string path;
        /// <summary>
        /// When null, the instance is unscoped and every record passes IsInClearAccount.
        /// </summary>
        private readonly string? clearAccountFingerprint;

        public PerpetualOrderRecovery(string path, string? clearAccountFingerprint = null)
        {
            this.path = path;
            this.clearAccountFingerprint = clearAccountFingerprint;
        }

        /// <summary>
        /// Turns any cancellation or failure before submission into
        /// ClearOrderNotSubmittedException, so callers know no order went out. The first filter
        /// only matches when this token is cancelled; a cancellation from another token falls to
        /// the general catch and is wrapped there instead. The second filter keeps an already
        /// wrapped exception from being wrapped twice.
        /// </summary>
        internal static async System.Threading.Tasks.Task VerifyBeforeSubmissionAsync(
            string exchange,
            System.Threading.CancellationToken token,
            Func<System.Threading.Tasks.Task> verify)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                await verify();
                token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested)
            {
                throw new ClearOrderNotSubmittedException($"{exchange} 发单前已取消，本笔未发单。", ex);
            }
            catch (Exception ex) when (ex is not ClearOrderNotSubmittedException)
            {
                throw new ClearOrderNotSubmittedException($"{exchange} 发单前校验失败，本笔未发单。{ex.Message}", ex);
            }
        }

        /// <summary>
        /// A blank account returns this instance unchanged, keeping its current fingerprint.
        /// Hashing a JSON array keeps the fields apart, so ("ab","c") and ("a","bc") differ.
        /// Trimming makes padded input hash the same, and a null subaccount serializes as null,
        /// which differs from an empty one.
        /// </summary>
        internal PerpetualOrderRecovery ForClearAccount(string exchange, string account, string? subaccount = null)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return this;
            }
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new[] { exchange, account.Trim(), subaccount?.Trim() });
            return new(path, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
        }

        /// <summary>
        /// Three-valued: null when either side has no fingerprint, otherwise whether the two are
        /// equal.
        /// </summary>
        internal bool? MatchesRecordedClearAccount(PerpetualPendingOperation operation)
        {
            if (operation.ClearAccountFingerprint == null || clearAccountFingerprint == null)
            {
                return null;
            }
            return operation.ClearAccountFingerprint == clearAccountFingerprint;
        }

        /// <summary>
        /// Unlike MatchesRecordedClearAccount, two null fingerprints count as a match, while
        /// exactly one null gives false.
        /// </summary>
        internal bool CanAutomaticallyVerifyClear(PerpetualPendingOperation operation)
            => operation.ClearAccountFingerprint == clearAccountFingerprint;

        internal IDisposable? TryAcquirePair(
            PerpetualInstrument first, PerpetualInstrument second)
        {
            // Names are case-insensitive hashes of exchange and symbol, so differently cased
            // instruments share one lock file.
            static string Name(PerpetualInstrument instrument)
                => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(
                        instrument.Exchange.ToUpperInvariant() + "\n" + instrument.Symbol.ToUpperInvariant())));
            var directory = Path.Combine(JournalDirectory, "locks");
            Directory.CreateDirectory(directory);
            var streams = new System.Collections.Generic.List<FileStream>(2);
            try
            {
                // Distinct stops a same-instrument pair from opening one file twice, which
                // FileShare.None would refuse. Ordinal order makes every caller lock in the same
                // order, so two contenders cannot each take one lock of the pair.
                foreach (var name in new[] { Name(first), Name(second) }.Distinct().Order(StringComparer.Ordinal))
                {
                    streams.Add(new FileStream(
                        Path.Combine(directory, name + ".lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                }
                return new PairLease(streams);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                foreach (var stream in streams)
                {
                    stream.Dispose();
                }
                return null;
            }
            catch
            {
                foreach (var stream in streams)
                {
                    stream.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Disposing releases the locks; the lock files themselves stay on disk.
        /// </summary>
        private sealed class PairLease : IDisposable
        {
            private readonly System.Collections.Generic.List<FileStream> locks;

            public PairLease(System.Collections.Generic.List<FileStream> locks)
            {
                this.locks = locks;
            }

            public void Dispose()
            {
                foreach (var stream in locks)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// For example, ".../Bianokx/pending-pair-orders.json" gives
        /// ".../Bianokx/pending-pair-orders".
        /// </summary>
        private string JournalDirectory => Path.Combine(
            Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path));

        private string RecordPath(Guid? id) => id is { } value
            ? Path.Combine(JournalDirectory, $"{value:N}.json")
            : path;

        internal PerpetualPendingRecord? ReadOldest()
        {
            var legacy = Read(null);
            var oldest = Oldest(ReadJournalRecords());
            // The legacy record wins a tie on StartedAt because of the <= comparison.
            return legacy != null && (oldest == null || legacy.StartedAt <= oldest.Operation.StartedAt)
                ? new PerpetualPendingRecord(null, legacy)
                : oldest;
        }

        /// <summary>
        /// Matches exchange, symbol and position id case-sensitively, and only in journal files,
        /// never the legacy one.
        /// </summary>
        internal PerpetualPendingRecord? FindPositionAttempt(
            PerpetualInstrument instrument, string positionId) =>
            Oldest(ReadJournalRecords().Where(
                record => record.Operation.Attempts.Any(attempt =>
                    attempt.Exchange == instrument.Exchange &&
                    attempt.Symbol == instrument.Symbol &&
                    attempt.ExchangePositionId == positionId)));

        internal PerpetualOrderAttempt? FindUnconfirmedPairLeg(
            PerpetualInstrument instrument)
        {
            // The legacy read can be null. For a null entry, both sides of the check below are
            // null and compare equal, so it is skipped. Single-instrument operations, where First
            // equals Second, are skipped the same way.
            foreach (var pending in ReadJournalRecords()
                         .Select(record => record.Operation)
                         .Append(Read(null)))
            {
                if (pending?.First == pending?.Second)
                {
                    continue;
                }
                var match = pending?.Attempts.FirstOrDefault(attempt =>
                    !attempt.FullFillConfirmed &&
                    string.Equals(attempt.Exchange, instrument.Exchange, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(attempt.Symbol, instrument.Symbol, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        internal PerpetualPendingRecord? FindUnconfirmedClose(
            PerpetualInstrument instrument, bool isLong, string? margin = null,
            long? positionId = null)
        {
            // Attempts[0] is safe here because ReadUnconfirmedCloses yields only single-attempt
            // records. A given margin matches a record that recorded the same margin or none at
            // all; a Crypto.com record with no margin is treated as "cross". A given position id
            // matches a record whose id is equal or not positive.
            return Oldest(ReadUnconfirmedCloses(instrument.Exchange).Where(record =>
                record.Operation.First == instrument && record.Operation.FirstLong == isLong &&
                (margin == null ||
                 (record.Operation.Attempts[0].CloseMargin ??
                  (instrument.Exchange == "Crypto.com" ? "cross" : null)) is not { } recorded ||
                 recorded == margin) && (positionId == null ||
                 record.Operation.Attempts[0].PositionBeforeClose is not { Id: > 0 } position ||
                 position.Id == positionId.Value)));
        }

        /// <summary>
        /// byPositionId false, the default, yields only attempts without an exchange position id;
        /// true yields only those with one; null yields both.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<PerpetualPendingRecord> ReadUnconfirmedCloses(
            string exchange, bool? byPositionId = false)
        {
            foreach (var record in ReadJournalRecords())
            {
                var operation = record.Operation;
                if (!operation.Closing || operation.First.Exchange != exchange ||
                    operation.Second != operation.First || operation.Attempts.Count != 1)
                {
                    continue;
                }
                var attempt = operation.Attempts[0];
                // This parses as (ExchangePositionId != null) != byPositionId.Value.
                if (byPositionId.HasValue && attempt.ExchangePositionId != null != byPositionId.Value)
                {
                    continue;
                }
                if (attempt.Exchange == exchange && attempt.Symbol == operation.First.Symbol)
                {
                    yield return record;
                }
            }
        }

        /// <summary>
        /// Files whose name is not a 32-digit "N" GUID are ignored. A corrupt record throws from
        /// Read and ends the enumeration.
        /// </summary>
        private System.Collections.Generic.IEnumerable<PerpetualPendingRecord> ReadJournalRecords()
        {
            if (!Directory.Exists(JournalDirectory))
            {
                yield break;
            }
            foreach (var file in Directory.EnumerateFiles(JournalDirectory, "*.json"))
            {
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var id))
                {
                    continue;
                }
                var operation = Read(id);
                if (operation != null && IsInClearAccount(operation))
                {
                    yield return new(id, operation);
                }
            }
        }

        private bool IsInClearAccount(PerpetualPendingOperation operation) =>
            clearAccountFingerprint == null ||
            operation.ClearAccountFingerprint == null ||
            operation.ClearAccountFingerprint == clearAccountFingerprint;
        /// <summary>
        /// Ties on StartedAt are broken by Id, and a null Id sorts first.
        /// </summary>
        private static PerpetualPendingRecord? Oldest(
            System.Collections.Generic.IEnumerable<PerpetualPendingRecord> records) =>
            records.MinBy(record => (record.Operation.StartedAt, record.Id));

        internal static PerpetualOrderRecovery ForCurrentUser { get; } = new(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bianokx", "pending-pair-orders.json"));

        /// <summary>
        /// FileShare.Delete lets a concurrent Save move or Clear remove the file while it is being
        /// read. A missing file or directory gives null, but a null or attempt-less record throws
        /// InvalidDataException.
        /// </summary>
        private PerpetualPendingOperation? Read(Guid? id)
        {
            try
            {
                using var stream = new FileStream(
                    RecordPath(id), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                return JsonSerializer.Deserialize<PerpetualPendingOperation>(stream) is { Attempts.Count: > 0 } value
                    ? value
                    : throw new InvalidDataException("未确认订单记录损坏。");
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Throws for a record fingerprinted to a different account. A scoped instance stamps its
        /// fingerprint onto single-instrument closing records, so callers should keep the returned
        /// value rather than their own copy.
        /// </summary>
        internal PerpetualPendingOperation Save(Guid id, PerpetualPendingOperation pending)
        {
            if (!IsInClearAccount(pending))
            {
                throw new InvalidOperationException("清仓待核对记录属于另一账户。");
            }
            if (clearAccountFingerprint != null && pending.Closing && pending.First == pending.Second)
            {
                pending = pending with { ClearAccountFingerprint = clearAccountFingerprint };
            }
            Directory.CreateDirectory(JournalDirectory);
            var target = RecordPath(id);
            // Writing the temp file beside the target keeps the move on the same volume, so
            // readers see either the old file or the new one. The flush puts the bytes on disk
            // before the rename exposes them.
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(
                    temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, pending);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temp, target, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file no longer exists and the delete does
                // nothing; after a failure it removes the partial file.
                File.Delete(temp);
            }
            return pending;
        }

        internal void Clear(Guid? id)
        {
            // A null id deletes the legacy file, and a missing file is not an error.
            File.Delete(RecordPath(id));
        }

        /// <summary>
        /// Deletes the record only if the file still holds exactly what was reviewed; it returns
        /// false when the record is missing, belongs to another account, or has changed.
        /// </summary>
        internal bool ClearReviewed(PerpetualPendingRecord record)
        {
            var current = Read(record.Id);
            if (current == null || !IsInClearAccount(current))
            {
                return false;
            }
            // Record equality would compare the Attempts lists by reference, so the reviewed list
            // is swapped in for the field comparison and the lists are then compared element by
            // element.
            if (current with { Attempts = record.Operation.Attempts } != record.Operation ||
                !current.Attempts.SequenceEqual(record.Operation.Attempts))
            {
                return false;
            }
            Clear(record.Id);
            return true;
        }

    }
}
