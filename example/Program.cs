/*
 * Runs a shredder server over ShredderConnector, or acts as a client of one, chosen by the first
 * argument. On the server, each RegisterClient gets a new Session whose calls delete files on the
 * local disk and print one line each. The Request variants hand their result to the IDeleteReply
 * they are given instead of returning it. A client connects, registers one session, makes exactly
 * one delete call, then unregisters and disconnects. The exit code is 0 when all files were
 * deleted, 1 otherwise, and 2 for bad usage.
 */
namespace Ixvera.IFace.Shredi.Example {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;

	/// <summary>
	/// Serves a shredder that deletes files for real, or uses one as a client:
	///   serve
	///   delete [--sensitive] [--force] [--request] FILE...
	///   delete-dir [--sensitive] [--force] [--request] DIR
	/// </summary>
	public static class Program {
		/// <summary>
		/// Options outside this set send Main to the usage message; repeating one is allowed.
		/// </summary>
		private static readonly string[] OPTIONS = { "--sensitive", "--force", "--request" };

		public static int Main(string[] args) {
			string command = args.FirstOrDefault();
			// Arguments are split by their leading dashes, not by position, so options may sit
			// between paths. Paths become absolute in the client's working directory before they
			// are sent.
			List<string> options = args.Skip(1).Where(arg => arg.StartsWith("--")).ToList();
			List<string> paths = args.Skip(1).Where(arg => !arg.StartsWith("--")).Select(Path.GetFullPath).ToList();
			if (command == "serve" && args.Length == 1) {
				return Serve();
			}
			// delete needs at least one path and delete-dir exactly one; for example, delete-dir a
			// b prints usage and returns 2.
			if ((command == "delete" && paths.Count > 0 || command == "delete-dir" && paths.Count == 1) && options.All(OPTIONS.Contains)) {
				return Delete(command == "delete-dir", paths, options.Contains("--sensitive"), options.Contains("--force"), options.Contains("--request"));
			}
			Console.Error.WriteLine("usage: serve | delete [--sensitive] [--force] [--request] FILE... | delete-dir [--sensitive] [--force] [--request] DIR");
			return 2;
		}

		private static int Serve() {
			var stop = new ManualResetEventSlim();
			// Cancelling the event keeps the process alive after Ctrl+C, so the server is
			// unregistered before Main returns.
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
			ShredderConnector.RegisterServer(new Shredder());
			Console.WriteLine("Serving; Ctrl+C stops.");
			stop.Wait();
			ShredderConnector.UnregisterServer();
			return 0;
		}

		private static int Delete(bool directory, List<string> paths, bool sensitiveData, bool forceDelete, bool request) {
			IShredder shredder = ShredderConnector.Connect();
			// The session name is the user name and process id, such as builder#4242, and starts
			// every line the server prints for this session.
			IServerSession session = shredder.RegisterClient(Environment.UserName + "#" + Environment.ProcessId);
			var reply = new Reply();
			bool allDeleted;
			// The Request variants return nothing; the result comes back through reply, and Wait
			// blocks until it arrives.
			if (directory && request) {
				session.DeleteAllFilesInDirectoryRequest(paths[0], sensitiveData, forceDelete, reply);
				allDeleted = reply.Wait();
			} else if (directory) {
				allDeleted = session.DeleteAllFilesInDirectory(paths[0], sensitiveData, forceDelete);
			} else if (request) {
				session.DeleteFilesRequest(paths, sensitiveData, forceDelete, reply);
				allDeleted = reply.Wait();
			} else {
				allDeleted = session.DeleteFiles(paths, sensitiveData, forceDelete);
			}
			Console.WriteLine((request ? "Reply: " : "Result: ") + (allDeleted ? "all deleted" : "not all deleted"));
			// The session is unregistered while the connection is still open, since that call
			// travels over it.
			session.UnregisterClient();
			ShredderConnector.Disconnect(shredder);
			return allDeleted ? 0 : 1;
		}

		private class Shredder : IShredder {
			public IServerSession RegisterClient(string name) {
				Console.WriteLine(name + ": RegisterClient");
				return new Session(name);
			}
		}

		/// <summary>
		/// One client's session; each call prints one line with its arguments and result.
		/// </summary>
		private class Session : IServerSession {
			private readonly string mName;

			public Session(string name) {
				mName = name;
			}

			public bool DeleteFiles(List<string> files, bool sensitiveData, bool forceDelete) {
				return Run("DeleteFiles", files, sensitiveData, forceDelete);
			}

			public void DeleteFilesRequest(List<string> files, bool sensitiveData, bool forceDelete, IDeleteReply deleteReply) {
				deleteReply.DeleteFilesReply(Run("DeleteFilesRequest", files, sensitiveData, forceDelete));
			}

			public bool DeleteAllFilesInDirectory(string directory, bool sensitiveData, bool forceDelete) {
				return Run("DeleteAllFilesInDirectory " + directory, FilesIn(directory), sensitiveData, forceDelete);
			}

			public void DeleteAllFilesInDirectoryRequest(string directory, bool sensitiveData, bool forceDelete, IDeleteReply deleteReply) {
				deleteReply.DeleteFilesReply(Run("DeleteAllFilesInDirectoryRequest " + directory, FilesIn(directory), sensitiveData, forceDelete));
			}

			public void UnregisterClient() {
				Console.WriteLine(mName + ": UnregisterClient");
			}

			/// <summary>
			/// A missing directory holds one missing file, so its delete gives false.
			/// </summary>
			private static List<string> FilesIn(string directory) {
				// Only files directly in the directory are listed and subdirectories are left
				// alone. An empty directory gives an empty list, which Run reports as all deleted.
				return Directory.Exists(directory) ? Directory.GetFiles(directory).ToList() : new List<string> { directory };
			}

			/// <summary>
			/// The &amp;= does not stop at the first failure, so every file is still tried; for [a,
			/// b] with a missing, false &amp; true gives false while b is still deleted.
			/// </summary>
			private bool Run(string call, List<string> files, bool sensitiveData, bool forceDelete) {
				bool allDeleted = true;
				foreach (string file in files) {
					allDeleted &= DeleteFile(file, sensitiveData, forceDelete);
				}
				Console.WriteLine(mName + ": " + call + " [" + string.Join(", ", files) + "] sensitiveData=" + sensitiveData
					+ " forceDelete=" + forceDelete + " -> " + allDeleted);
				return allDeleted;
			}

			/// <summary>
			/// A read-only file is deleted only with forceDelete; with sensitiveData the content is
			/// overwritten with zero bytes first.
			/// </summary>
			private static bool DeleteFile(string file, bool sensitiveData, bool forceDelete) {
				try {
					if (!File.Exists(file)) {
						return false;
					}
					FileAttributes attributes = File.GetAttributes(file);
					if (attributes.HasFlag(FileAttributes.ReadOnly)) {
						if (!forceDelete) {
							return false;
						}
						// Clearing the flag first also lets the FileStream below open the file for
						// writing.
						File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
					}
					if (sensitiveData) {
						using (var stream = new FileStream(file, FileMode.Open, FileAccess.Write)) {
							var zeros = new byte[65536];
							// The file is overwritten in 64 KiB chunks up to its current length; a
							// 100000-byte file takes one write of 65536 and one of 34464, then
							// left drops below zero.
							for (long left = stream.Length; left > 0; left -= zeros.Length) {
								stream.Write(zeros, 0, (int)Math.Min(left, zeros.Length));
							}
							// Flush(true) pushes the zeros through to the disk before the file is
							// deleted.
							stream.Flush(true);
						}
					}
					File.Delete(file);
					return true;
				} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
					return false;
				}
			}
		}

		/// <summary>
		/// The client's callback for the Request calls; Wait blocks until the server's reply.
		/// </summary>
		private class Reply : IDeleteReply {
			private readonly ManualResetEventSlim mReceived = new ManualResetEventSlim();
			private bool mAllDeleted;

			public void DeleteFilesReply(bool allDeleted) {
				// The result is stored before Set, so Wait reads it once it is released.
				mAllDeleted = allDeleted;
				mReceived.Set();
			}

			public bool Wait() {
				mReceived.Wait();
				return mAllDeleted;
			}
		}
	}
}
