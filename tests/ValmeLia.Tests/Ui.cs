using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs a window test on its own thread with a message loop. While it runs, a timer answers the
/// program's message boxes from Answers (recording their texts in Messages) and hands each other
/// expected window to its handler, in the order they were queued by Expect.
/// </summary>
internal static class Ui
{
    public static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
    public static readonly List<string> Messages = new List<string>();
    static readonly Queue<KeyValuePair<string, Action<Form>>> expected = new Queue<KeyValuePair<string, Action<Form>>>();

    public static void Expect(string formType, Action<Form> handler)
    {
        expected.Enqueue(new KeyValuePair<string, Action<Form>>(formType, handler));
    }

    public static void Run(Action body)
    {
        Exception failure = null;
        Thread thread = new Thread(() =>
        {
            HashSet<Form> seen = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (!form.Visible || seen.Contains(form)) continue;
                    if (form.GetType().Name.Contains("MessageBox"))
                    {
                        seen.Add(form);
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Messages.Add(text == null ? form.Text : (string)text.GetValue(form));
                        form.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
                        return;
                    }
                    if (expected.Count > 0 && form.GetType().Name == expected.Peek().Key)
                    {
                        seen.Add(form);
                        Action<Form> handler = expected.Dequeue().Value;
                        try { handler(form); }
                        catch (Exception ex) { failure = failure ?? ex; form.Close(); }
                        return;
                    }
                }
            };
            timer.Start();
            try { body(); }
            catch (Exception ex) { failure = failure ?? ex; }
            finally
            {
                timer.Dispose();
                foreach (Form form in new List<Form>(ToList(Application.OpenForms))) form.Dispose();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        expected.Clear();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static IEnumerable<Form> ToList(FormCollection forms)
    {
        foreach (Form form in forms) yield return form;
    }

    public static T Field<T>(object owner, string name)
    {
        Type type = owner.GetType();
        FieldInfo field = null;
        for (; field == null && type != null; type = type.BaseType)
            field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        return (T)field.GetValue(owner);
    }

    /// <summary>Every control inside the root, depth first.</summary>
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (Control d in All(c)) yield return d;
        }
    }

    /// <summary>Clicks the control as the mouse does, then lets the window process its messages.</summary>
    public static void Click(Control control)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        Application.DoEvents();
    }

    /// <summary>Waits up to the given time for a condition, letting the window run meanwhile.</summary>
    public static bool WaitFor(Func<bool> condition, int milliseconds = 8000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }
}
