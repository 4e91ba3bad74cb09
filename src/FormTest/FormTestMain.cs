using System;
using System.Windows.Forms;

namespace TortaRen
{
	/// <summary>
	/// Entry point of the FormTest program: it only runs the FormTest window.
	/// </summary>
	internal static class FormTestMain
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormTest());
		}
	}
}
