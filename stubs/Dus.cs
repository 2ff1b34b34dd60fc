// Stand-in for the Ixvera.Proglibs.Dus diagnostics runtime, which is not available here: a false
// Assert and a Fatal throw an exception that carries the message.
namespace Ixvera.Proglibs.Dus {
	using System;

	public static class Dus {
		public static void Assert(bool condition, string message) {
			if (!condition) {
				Fatal(message);
			}
		}

		public static void Assert(bool condition, string message, string module, string file, int line, string function) {
			Assert(condition, message);
		}

		public static void Fatal(string message) {
			throw new InvalidOperationException(message);
		}

		public static void Fatal(string message, string module, string file, int line, string function) {
			Fatal(message);
		}
	}
}
