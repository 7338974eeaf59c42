using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Rhino;

namespace Zalbetro.Host;

/// <summary>
/// One tool at a time on the UI thread, and never an unbounded stack of blocked
/// sockets behind it.
/// </summary>
/// <remarks>
/// Calls are bounded by a timeout, a status query reads the dialog without the UI
/// thread, and at most one tool is in flight (a cheap "busy" beats a second hang).
/// </remarks>
internal static class Dispatcher
{
    /// <summary>
    /// Gate guards _running, Late, and the Result/Done/TimedOut handover between the UI thread and
    /// the waiting caller.
    /// </summary>
    static readonly object Gate = new();
    static Pending? _running;
    static readonly List<string> Late = new(); // finished after their caller timed out

    /// <summary>
    /// One per tool call. Result and Done are written under Gate before Event is set.
    /// </summary>
    private class Pending
    {
        public string Tool = "";
        public readonly ManualResetEventSlim Event = new(false);
        public string? Result;
        public volatile bool Done;
        public volatile bool TimedOut;
        public DateTime Start = DateTime.Now;
    }

    /// <summary>What is running right now, or null. Lets the engine say "still working on X" instead of erroring.</summary>
    public static string? BusyText()
    {
        lock (Gate)
        {
            return _running is { Done: false } r ? $"'{r.Tool}' running for {(DateTime.Now - r.Start).TotalSeconds:0}s" : null;
        }
    }

    public static string Call(string tool, string argsJson, int timeoutMs)
    {
        // Always answerable even while the UI thread is blocked.
        if (tool == "query" && IsStatusQuery(argsJson, out var dismiss))
            return Status(dismiss);

        // This first deadline only bounds the wait for an earlier call. It is restarted once this
        // call is queued, so a call can take up to about twice timeoutMs. For example, a 30000 ms
        // timeout allows about 60 s.
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);

        Pending p;
        for (;;)
        {
            Pending? running;
            lock (Gate)
            {
                running = _running;
                // The slot is free when nothing has run yet or the previous call has finished.
                if (running == null || running.Done)
                {
                    p = new Pending { Tool = tool };
                    _running = p;
                    break;
                }

                // A timed-out computation only really stops with the process. A dialog
                // is worth a one-shot attempt: it cannot hurt a computation and it may
                // be exactly what frees the UI thread.
                if (running.TimedOut)
                {
                    // A timed-out predecessor is reported at once, without waiting. The dialog is
                    // only described here; it is never closed on this path.
                    var blocker = DialogProbe.Describe();
                    return Reply(false,
                        $"busy: earlier '{running.Tool}' still running ({(DateTime.Now - running.Start).TotalSeconds:0}s, past its timeout). " +
                        (blocker ?? "No dialog detected: long computation.") +
                        " Wait and call again; query {scope:'status'} shows progress; dismiss_dialog:true cancels a blocking dialog.");
                }
            }

            var remaining = deadline - DateTime.Now;
            if (remaining <= TimeSpan.Zero)
                return Reply(false, $"timeout: waited for earlier '{running!.Tool}' to finish; retry");
            // After waking, the loop checks again, because another caller may have taken the slot
            // first.
            running!.Event.Wait(remaining);
        }

        // Queued to the UI thread. The callback may run long after this method has returned on a
        // timeout.
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            string res;
            try
            {
                EngineLoader.EnsureFresh();
                res = EngineLoader.Call(tool, argsJson);
            }
            catch (Exception ex)
            {
                // The inner exception is shown when present, so a reflection wrapper does not hide
                // the engine's own message.
                res = Reply(false, "engine load/call failed: " + (ex.InnerException ?? ex).Message);
            }
            lock (Gate)
            {
                p.Result = res;
                p.Done = true;
                // The caller already gave up, so the result is parked in Late, with its text
                // capped at 6000 characters.
                if (p.TimedOut)
                    Late.Add($"[late] '{tool}' finished after {(DateTime.Now - p.Start).TotalSeconds:0}s:\n" +
                             TextOf(res, 6000));
            }
            p.Event.Set();
        }));

        // The call's own timeout starts once it is queued.
        deadline = DateTime.Now.AddMilliseconds(timeoutMs);

        // Wait in short slices and close known-junk modals as they appear: the
        // dialog becomes the baggage of the call instead of a second one.
        var autoLog = new List<string>();
        // Waits in 1 s slices, so auto-dismiss runs at most once a second and the deadline can be
        // overshot by up to about a second.
        while (!p.Event.Wait(1000))
        {
            if (DateTime.Now >= deadline) break;
            string? auto = null; try { auto = DialogProbe.AutoDismiss(); } catch { }
            if (auto != null) autoLog.Add(auto);
        }

        if (!p.Done)
        {
            lock (Gate)
            {
                // Checked again under Gate: the UI thread may finish between the first check and
                // the lock. Without this, a result that arrived would be neither returned nor
                // parked in Late.
                if (!p.Done)
                {
                    // From here the UI-thread callback routes the result to Late, and later
                    // callers get "busy" instead of waiting.
                    p.TimedOut = true;
                    var blocker = DialogProbe.Describe();
                    return Reply(false,
                        $"timeout after {timeoutMs / 1000}s: '{tool}' is still running on the Rhino UI thread. " +
                        (blocker ?? "No dialog detected: long computation or infinite loop.") +
                        " Its result will be attached to your next call. Next: query {scope:'status'} to check; " +
                        "if a dialog blocks, query {scope:'status', dismiss_dialog:true}.");
                }
            }
        }

        // Results of earlier timed-out calls are prepended to this reply.
        var reply = AttachLate(p.Result!);
        if (autoLog.Count == 0) return reply;
        try
        {
            // Append to the reply's text field instead of splicing the JSON string.
            var obj = JsonNode.Parse(reply) as JsonObject;
            // If the reply is not a JSON object with a text field, it is returned unchanged and
            // the auto-dismiss log is dropped.
            obj!["text"] = (string)obj["text"]! + "\n(" + string.Join("; ", autoLog) + ")";
            return obj.ToJsonString();
        }
        catch { return reply; }
    }

    /// <summary>
    /// Does not take the one-call slot. Waits up to 30 s; on a timeout the reload still runs once
    /// the UI thread frees, and its message is lost.
    /// </summary>
    public static string Reload()
    {
        var done = new ManualResetEventSlim(false);
        string? msg = null;

        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try { EngineLoader.ForceReload(); msg = Reply(true, "engine reloaded: " + EngineLoader.Describe()); }
            catch (Exception ex) { msg = Reply(false, "reload failed: " + (ex.InnerException ?? ex).Message); }
            done.Set();
        }));

        if (!done.Wait(30000))
            return Reply(false, "reload timed out: UI thread busy. " + (DialogProbe.Describe() ?? ""));
        return msg!;
    }

    static bool IsStatusQuery(string argsJson, out bool dismiss)
    {
        dismiss = false;
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            if (!doc.RootElement.TryGetProperty("scope", out var scope) || scope.GetString() != "status")
                return false;
            // A null dismiss_dialog means false. A non-boolean value throws, so the call is not
            // treated as a status query and goes to the engine.
            if (doc.RootElement.TryGetProperty("dismiss_dialog", out var d) && d.ValueKind != JsonValueKind.Null && d.GetBoolean())
                dismiss = true;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Uses no UI thread, so it answers even while a tool or dialog blocks it. Late results are
    /// handed out here once and then cleared.
    /// </summary>
    static string Status(bool dismiss)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("engine ").Append(EngineLoader.Describe());
        var busy = BusyText();
        sb.Append(busy == null ? "; idle" : "; busy: " + busy);

        var dialog = DialogProbe.Describe();
        if (dialog != null)
        {
            sb.Append('\n').Append(dialog);
            if (dismiss) sb.Append('\n').Append(DialogProbe.Dismiss());
        }
        else if (dismiss) sb.Append("\nno dialog to dismiss");

        // Results that arrived after their caller timed out: deliver them now, they
        // are the output the caller would otherwise lose.
        lock (Gate)
        {
            foreach (var l in Late) sb.Append('\n').Append(l);
            Late.Clear();
        }
        return Reply(true, sb.ToString());
    }

    static string AttachLate(string res)
    {
        lock (Gate)
        {
            if (Late.Count == 0) return res;
            try
            {
                var obj = JsonNode.Parse(res) as JsonObject;
                // Late results come first, separated from this call's text by "---".
                obj!["text"] = string.Join("\n", Late) + "\n---\n" + (string)obj["text"]!;
                Late.Clear();
                return obj.ToJsonString();
            }
            catch { return res; }
        }
    }

    static string TextOf(string json, int max)
    {
        try
        {
            var s = (string?)JsonNode.Parse(json)?["text"] ?? "";
            // For example, a 7000-character text becomes its first 6000 characters plus "…". Input
            // that is not JSON is returned whole.
            return s.Length > max ? s[..max] + "…" : s;
        }
        catch { return json; }
    }

    /// <summary>
    /// Every reply has the shape {"ok":bool,"text":string}.
    /// </summary>
    public static string Reply(bool ok, string text) =>
        JsonSerializer.Serialize(new { ok, text });
}
