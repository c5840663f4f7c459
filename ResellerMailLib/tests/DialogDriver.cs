using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ResellerMailLib.Tests
{
    // Drives a dialog as its user would: fills the named controls, clicks the named button, answers
    // every message box with OK and records its text, then reports whether the dialog stayed open.
    internal sealed class DialogRun
    {
        public readonly List<string> Messages = new List<string>();
        public bool StayedOpen;
    }

    internal static class DialogDriver
    {
        public const string Server = "localhost:8443";

        public static DialogRun Click(Form dialog, string button, params string[] nameValuePairs)
        {
            DialogRun run = new DialogRun();
            HashSet<Form> seen = new HashSet<Form>();
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != dialog && f.Visible && seen.Add(f)).ToList())
                {
                    run.Messages.Add(MessageText(box));
                    box.BeginInvoke(new Action(box.Close));
                }
            };
            dialog.Shown += (s, e) => dialog.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    Control(dialog, nameValuePairs[i]).Text = nameValuePairs[i + 1];
                }
                ((Button)Control(dialog, button)).PerformClick();
                dialog.BeginInvoke(new Action(() =>
                {
                    if (dialog.Visible)
                    {
                        run.StayedOpen = true;
                        dialog.Close();
                    }
                }));
            }));
            timer.Start();
            dialog.ShowDialog();
            timer.Stop();
            timer.Dispose();
            dialog.Dispose();
            return run;
        }

        private static Control Control(Form dialog, string name)
        {
            return dialog.Controls.Find(name, false).Single();
        }

        // The message box form keeps its caption in Text and its message in a private string field.
        private static string MessageText(Form box)
        {
            FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return box.Text + "|" + (text == null ? "" : (string)text.GetValue(box));
        }
    }
}
