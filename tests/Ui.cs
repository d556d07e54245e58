using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plays the user on the dialogs a command opens: a WinForms timer hands the newest open form
    /// to the next step until that step reports it done. A step that opens another modal box
    /// posts its click with BeginInvoke.
    /// </summary>
    public static class Ui
    {
        public static void Run(Action command, params Func<Form, bool>[] steps)
        {
            var pending = new Queue<Func<Form, bool>>(steps);
            Exception failure = null;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    try
                    {
                        if (form != null && pending.Count > 0 && pending.Peek()(form)) pending.Dequeue();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        pending.Clear();
                        form.Close();
                    }
                };
                timer.Start();
                command();
            }
            if (failure != null) throw failure;
            Assert.Empty(pending);
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

        public static T Find<T>(Control root, string text) where T : Control => All<T>(root).FirstOrDefault(c => c.Text == text);

        /// <summary>
        /// The value box under a property's label in the Editar Propiedades grid.
        /// </summary>
        public static ComboBox ComboUnder(Form form, string label)
        {
            var lbl = Find<Label>(form, label);
            var grid = (TableLayoutPanel)lbl.Parent;
            var pos = grid.GetPositionFromControl(lbl);
            return (ComboBox)grid.GetControlFromPosition(pos.Column, pos.Row + 1);
        }

        public static bool Post(Button button)
        {
            button.BeginInvoke((Action)button.PerformClick);
            return true;
        }
    }
}
