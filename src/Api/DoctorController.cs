/*
 * Serves the doctor's state over HTTP to callers who pass the elevation policy: the latest report,
 * environment problems, starting a run, applying or reverting its result, and the recent transcode
 * history. Every action first checks the license gate and answers 402 when full access is not
 * allowed, before touching the doctor or the history. Problems and Apply only act once the report
 * state is "done". Problems and History pick Romanian or English text from the lang query.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TranscodeDoctor.Core;

namespace TranscodeDoctor.Api;

[ApiController]
[Route("TranscodeDoctor")]
[Authorize(Policy = "RequiresElevation")]
public sealed class DoctorController : ControllerBase
{
    readonly Doctor _doctor;

    public DoctorController(Doctor doctor) => _doctor = doctor;

    /// <summary>
    /// A case-insensitive "ro" prefix selects Romanian, so "ro-RO" and "RO" both match; a null or
    /// empty lang falls back to English.
    /// </summary>
    static bool Romanian(string? lang) => (lang ?? string.Empty).StartsWith("ro", StringComparison.OrdinalIgnoreCase);

    [HttpGet("Report")]
    public ActionResult<DoctorReport> GetReport()
    {
        if (!Licensing.LicenseGate.AllowsFull) return StatusCode(402);
        return _doctor.Report;
    }

    /// <summary>
    /// Problemele de mediu găsite de ultima rulare terminată.
    /// </summary>
    [HttpGet("Problems")]
    public ActionResult<List<ProblemDto>> GetProblems([FromQuery] string? lang)
    {
        if (!Licensing.LicenseGate.AllowsFull) return StatusCode(402);
        var report = _doctor.Report;
        // Until a run has finished, an empty list is returned instead of an error.
        if (report.State != "done") return new List<ProblemDto>();
        bool ro = Romanian(lang);
        // The process user name is passed on so the suggested usermod command names the account
        // the server runs as.
        string user = Environment.UserName;
        return Recommender.Problems(report.Environment, user)
            .Select(p => new ProblemDto { Text = ro ? p.Ro : p.En }).ToList();
    }

    [HttpPost("Run")]
    public ActionResult PostRun()
    {
        if (!Licensing.LicenseGate.AllowsFull) return StatusCode(402);
        _doctor.Start();
        return NoContent();
    }

    [HttpPost("Apply")]
    public ActionResult PostApply()
    {
        if (!Licensing.LicenseGate.AllowsFull) return StatusCode(402);
        // Applying is refused with 400 until a run has completed, since there is nothing finished
        // to apply.
        if (_doctor.Report.State != "done") return BadRequest();
        _doctor.Apply();
        return NoContent();
    }

    [HttpPost("Revert")]
    public ActionResult PostRevert()
    {
        if (!Licensing.LicenseGate.AllowsFull) return StatusCode(402);
        // 404 when Revert reports that nothing was reverted.
        return _doctor.Revert() ? NoContent() : NotFound();
    }

    /// <summary>
    /// Ultimele transcodări care s-au întâmplat, cu motivele explicate.
    /// </summary>
    [HttpGet("History")]
    public ActionResult<List<HistoryDto>> GetHistory([FromQuery] string? lang, [FromQuery] int? limit)
    {
        if (!Licensing.LicenseGate.AllowsFull) return StatusCode(402);
        // Worked values: limit=0 gives 1, a missing limit gives 100, and limit=900 gives 500.
        bool ro = Romanian(lang);
        // Limit defaults to 100 and is clamped to 1..MaxHistory, the history cap.
        return TranscodeWatcher.History(Math.Clamp(limit ?? 100, 1, TranscodeWatcher.MaxHistory)).Select(e => new HistoryDto
        {
            Entry = e,
            Explained = [.. e.Reasons.Select(r => new ReasonDto { Id = r, Text = Reasons.Explain(r, ro) })],
        }).ToList();
    }
}

/// <summary>Un motiv de transcodare cu explicația lui.</summary>
public sealed class ReasonDto
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

public sealed class HistoryDto
{
    public TranscodeEntry Entry { get; set; } = new();
    public List<ReasonDto> Explained { get; set; } = [];
}

public sealed class ProblemDto
{
    public string Text { get; set; } = string.Empty;
}
