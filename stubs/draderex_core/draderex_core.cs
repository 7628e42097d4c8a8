using System;
using System.Windows.Forms;

/// Stand-in for draderex_core.exe, the DRADEREX Eye-Tracker main program, which is not part of
/// this project. It writes each argument it received on a line of standard output, then shows a
/// window titled "DRADEREX Eye_tracker" listing them until it is closed.
static class Program {
    [STAThread]
    static void Main(string[] args)
    {
        foreach (string a in args) Console.WriteLine(a);
        var form = new Form();
        form.Text = "DRADEREX Eye_tracker";
        var list = new ListBox();
        list.Dock = DockStyle.Fill;
        list.Items.AddRange(args);
        form.Controls.Add(list);
        Application.Run(form);
    }
}
