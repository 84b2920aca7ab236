/*
 * Declares a disposable store of captured results: one upsert, lookups by result id or task id,
 * and a paged query plus a summary that both take the same query object.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

public interface ICapturedResultRepository : IDisposable
{
    CapturedResultSaveResult Upsert(CapturedResultUpsert input);
    CapturedResult GetById(string resultId);
    CapturedResult GetByTaskId(string taskId);
    CapturedResultPage Query(CapturedResultQuery query);
    CapturedResultSummary GetSummary(CapturedResultQuery query);
}
