/*
 * Gives each test its own database file and a server process over it, and runs the built tool in a
 * separate process against that server. Shard optionally loads the schema script into a new temp
 * file, starts the server on a free port and waits for its first output line before exposing the
 * connection string. Scalar reaches the file directly, and Dispose stops the server before
 * deleting the file. ToolRun launches the tool through the same Start helper and merges its output
 * and error lines into one locked buffer. Tests type into it and wait for text or exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

namespace UpdateTool.Tests
{
    /// <summary>
    /// A fresh database file, made from the schema unless told otherwise, with the SQL Server
    /// stand-in started on it at a free port; runs of the built tool point at it with -s.
    /// </summary>
    internal sealed class Shard : IDisposable
    {
        /// <summary>
        /// A new Guid per shard keeps files from different tests apart in the shared temp folder.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        private readonly Process _server;

        public Shard(bool withSchema = true)
        {
            if (withSchema)
            {
                // The whole schema script goes in as one command text before the server starts.
                this.Scalar(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "xdb_collection.sql")));
            }

            var port = FreePort();
            _server = Start("SqlServer.dll", _file, port.ToString());
            // Reading one line blocks until the server prints something, which is taken as ready
            // before the connection string is used.
            _server.StandardOutput.ReadLine();
            this.ConnectionString = $"Server=127.0.0.1,{port};User ID=sa;Password=x;Encrypt=False";
        }

        public string ConnectionString { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process Start(string dll, params string[] args)
        {
            // ArgumentList passes each argument as given, so a connection string with semicolons
            // and spaces arrives as one argument.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            args.ToList().ForEach(info.ArgumentList.Add);
            return Process.Start(info);
        }

        /// <summary>
        /// Runs SQL on the file directly; values bind to $0, $1 and so on.
        /// </summary>
        public object Scalar(string sql, params object[] values)
        {
            // Without pooling, the connection is really closed when the call returns, so nothing
            // keeps the file open.
            using var connection = new SqliteConnection($"Data Source={_file};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (var index = 0; index < values.Length; index++)
            {
                // Guids are bound as upper-case text, and SQLite compares text by case, so they
                // match only ids stored in that form.
                command.Parameters.AddWithValue("$" + index, values[index] is Guid id ? id.ToString().ToUpperInvariant() : values[index]);
            }

            return command.ExecuteScalar();
        }

        /// <summary>
        /// Prepends -s and this shard's connection string to the given arguments.
        /// </summary>
        public ToolRun Run(params string[] args) => new ToolRun(["-s", this.ConnectionString, .. args]);

        public void Dispose()
        {
            // The server is killed and awaited before the delete, so it no longer holds the file.
            _server.Kill();
            _server.WaitForExit();
            File.Delete(_file);
        }
    }

    /// <summary>
    /// The built tool in its own process, standard input kept open and its console collected.
    /// </summary>
    internal sealed class ToolRun
    {
        /// <summary>
        /// Both stream handlers and Output use this buffer from different threads, so every access
        /// locks on it.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        private readonly Process _process;

        public ToolRun(params string[] args)
        {
            _process = Shard.Start("Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.dll", args);
            // Both streams feed the same buffer in arrival order; the null that ends each stream
            // is appended as an empty line.
            _process.OutputDataReceived += (sender, e) => this.Add(e.Data);
            _process.ErrorDataReceived += (sender, e) => this.Add(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public void Type(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>
        /// Polls for up to 60 seconds and, on timeout, fails with the whole console text as the
        /// message.
        /// </summary>
        public void WaitFor(string text) => Assert.True(SpinWait.SpinUntil(() => this.Output.Contains(text), 60000), this.Output);

        public int Exit()
        {
            Assert.True(_process.WaitForExit(90000), this.Output);
            // After the timed wait succeeds, the parameterless WaitForExit also waits for the
            // redirected output to drain, so Output is complete.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        private void Add(string line)
        {
            lock (_output)
            {
                _output.AppendLine(line);
            }
        }
    }
}
