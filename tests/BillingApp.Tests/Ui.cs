using System.Reflection;
using System.Windows.Forms;

namespace BillingApp.Tests;

/// <summary>
/// Runs a screen test as the program runs its screens: on one UI thread with a message loop, so async
/// handlers come back to the form. Message boxes that open are recorded in <see cref="Messages"/> and
/// answered with <see cref="Answer"/>; a dialog registered with <see cref="OnOpen{T}"/> is handed to the test.
/// </summary>
public static class Ui
{
    private static readonly List<(Type Type, Action<Form> Handle)> Pending = new();

    /// <summary>Texts of the message boxes shown during the last <see cref="Run"/>.</summary>
    public static List<string> Messages { get; } = new();

    /// <summary>What a message box answers (Yes to a question, OK otherwise).</summary>
    public static DialogResult Answer { get; set; } = DialogResult.Yes;

    /// <summary>The next form of type <typeparamref name="T"/> that opens is given to <paramref name="handle"/> (which closes it).</summary>
    public static void OnOpen<T>(Action<T> handle) where T : Form => Pending.Add((typeof(T), f => handle((T)f)));

    public static void Run(Func<Task> script, int timeoutSeconds = 90)
    {
        // Cleared per run, so assertions see only this run's boxes.
        Messages.Clear();
        var host = Host.Value;
        var done = new TaskCompletionSource<bool>();
        // The script starts on the host's thread, where HostContext is current, so each await
        // inside it resumes there.
        host.BeginInvoke(new Action(async () =>
        {
            // Leftover OnOpen handlers are dropped in the finally, so they cannot catch a form in
            // the next run.
            try { await script(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
            finally { Pending.Clear(); }
        }));
        // Only the test thread blocks; the UI thread keeps pumping. The timeout names the open
        // forms to show which dialog stalled.
        if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            throw new TimeoutException("The screen test did not finish; open: " +
                string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => $"{f.GetType().Name} '{f.Text}'")));
        // Rethrows the script's own exception rather than an AggregateException.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// One UI thread for every screen test of the process, as the program has one: Mono's WindowsFormsSynchronizationContext
    /// posts every await continuation through one static control made on the first UI thread, so that thread lives on.
    /// </summary>
    private static readonly Lazy<Form> Host = new(() =>
    {
        Form? host = null;
        Exception? failed = null;
        var ready = new ManualResetEventSlim();
        // Background, so the UI thread never keeps the test process alive.
        var thread = new Thread(() =>
        {
            try
            {
                host = new Form { ShowInTaskbar = false, Size = new Size(1, 1) };
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                // Polls every 100 ms because a modal dialog blocks the script until someone closes
                // it.
                timer.Tick += (_, _) => HandleOpenForms(host);
                host.Load += (_, _) =>
                {
                    // Set in Load, once the loop runs and the handle exists; BeginInvoke in Run
                    // needs that handle.
                    SynchronizationContext.SetSynchronizationContext(new HostContext(host));
                    timer.Start();
                    ready.Set();
                };
                Application.Run(host);
            }
            catch (Exception ex) when (!ready.IsSet)
            {
                failed = ex;
                ready.Set();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (failed != null) throw new InvalidOperationException("The screen tests' UI thread did not start: " + failed.GetBaseException().Message, failed);
        return host!;
    });

    /// <summary>Sends every await continuation of the run to its host form's thread.</summary>
    private sealed class HostContext(Form host) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => host.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => host.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Lets the message loop run until <paramref name="done"/> holds (async loads, saves).</summary>
    public static async Task Until(Func<bool> done, int timeoutSeconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!done())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The screen did not reach the expected state; open: " + string.Join(", ",
                    Application.OpenForms.Cast<Form>().Select(f => $"{f.GetType().Name} '{f.Text}'")) + "; messages: " + string.Join(" | ", Messages));
            await Task.Delay(50);
        }
    }

    private static void HandleOpenForms(Form host)
    {
        // A copy, since closing forms changes OpenForms mid-loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (form == host || !form.Visible) continue;
            if (form.GetType().Name == "MessageBoxForm")
            {
                // Mono's message box keeps its text in a private field; without it, the caption is
                // recorded.
                var text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string;
                Messages.Add(text ?? form.Text);
                form.DialogResult = Answer;
                form.Close();
                continue;
            }
            // Matches subclasses too, earliest registration first.
            var i = Pending.FindIndex(p => p.Type.IsInstanceOfType(form) && form.Modal);
            if (i < 0) continue;
            var handle = Pending[i].Handle;
            // Removed before the call, so each handler runs once even if it registers another.
            Pending.RemoveAt(i);
            handle(form);
        }
    }
}
