/*
 * Prints trace text to the console when settings.xml in the configured path sets TRACEOPT to
 * RAWHTTP, in any letter case. Settings load once per process, and an unreadable file becomes an
 * empty IDP element, which turns tracing off.
 */
using System;
using System.Xml;

namespace com.cylavex.Client {
	internal class Trace {
		#region members
		
		private static XmlDocument settings = new XmlDocument();
		private static bool loaded = false;
		
		#endregion
		#region constructor
		
		public Trace () {
		}

		#endregion
		
		public static void SetTraceOptions (string path) {
			if (!loaded) {
				try {
					settings.Load (path + "\\settings.xml");
				} catch {
					settings.LoadXml ("<IDP/>");
				}
				loaded = true;
			}
		}
		public static void WriteLine (string text) {
			// SetTraceOptions must run first, because until then the document has no root element.
			if (settings.DocumentElement.GetAttribute ("TRACEOPT").ToUpper().CompareTo ("RAWHTTP") == 0) {
				Console.WriteLine (text);
			}
		}
		 public static void Write (string moduleName, long lineNumber, string actionText, string msgText) {
			 // Unlike WriteLine, this prints whatever TRACEOPT says.
			 Console.WriteLine ("[" + System.DateTime.Now + "] " + actionText);
			 Console.WriteLine (msgText + " (" + lineNumber + ")");
		 }
	}
}
