using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// El sustituto de SQL Server escucha en UDP 1434, un solo puerto: las pruebas corren una tras otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaVex.Tests
{
    /// <summary>
    /// Ejecuta ValdaVex.exe con Mono, como lo hace un usuario, desde una carpeta nueva que tiene una copia del programa,
    /// contra el sustituto de SQL Server en una carpeta nueva.
    /// </summary>
    public class ValdaVexTests : IDisposable
    {
        private const string _InstanceName = "VALDATEST";
        private const string _SAPwd = "Clave$2026";
        private static readonly byte[] _Backup = Encoding.ASCII.GetBytes("TAPE respaldo de prueba");
        /// <summary>
        /// The GUID makes the folder unique for each test, so every test starts from empty folders.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "valdavex-" + Guid.NewGuid().ToString("N"));
        private readonly Stubs.SqlServer _Server;


        public ValdaVexTests()
        {
            // First throws if the test assembly has no ValdaVexFolder metadata. Only the top-level
            // files of that folder are copied below.
            string built = typeof(ValdaVexTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "ValdaVexFolder").Value;
            Directory.CreateDirectory(AppFolder());
            Directory.CreateDirectory(Path.Combine(_Folder, "registry"));
            foreach (string file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(AppFolder(), Path.GetFileName(file)));
            }
            // Created last, since it needs the server folder path; its constructor creates Backup,
            // Data and an empty master.mdf there.
            _Server = new Stubs.SqlServer(_InstanceName, _SAPwd, ServerPath());
        }


        public void Dispose()
        {
            _Server.Dispose();
            Directory.Delete(_Folder, true);
        }


        private string AppFolder()
        {
            return Path.Combine(_Folder, "app");
        }


        private string ServerPath(params string[] valParts)
        {
            return Path.Combine(new[] { _Folder, "server" }.Concat(valParts).ToArray());
        }


        /// <summary>
        /// Only standard output is returned; the exit code is checked through the "Exit code: N"
        /// line the program prints.
        /// </summary>
        private string Run(string valDbName, string valBakName = "demo.bak", string valZipName = "demo.zip", string valSAPwd = _SAPwd,
            string valWorkingDirectory = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono")
            {
                WorkingDirectory = valWorkingDirectory ?? AppFolder(),
                RedirectStandardOutput = true,
            };
            foreach (string arg in new[] { Path.Combine(AppFolder(), "ValdaVex.exe"), "INSTANCENAME=" + _InstanceName, "SAPWD=" + valSAPwd, "DBNAME=" + valDbName,
                "ZIPFILE=" + valZipName, "BAKFILE=" + valBakName })
            {
                // ArgumentList passes each value as one argument, so the $ in the password needs
                // no quoting.
                info.ArgumentList.Add(arg);
            }
            // Points Mono's registry at the per-test folder, which holds no keys unless a test
            // writes them.
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_Folder, "registry");
            using (Process ps = Process.Start(info))
            {
                string retVal = ps.StandardOutput.ReadToEnd();
                ps.WaitForExit();
                return retVal;
            }
        }


        [Fact]
        public void MissingArgumentEndsWithExitCode2()
        {
            string output = Run("DEMO1", valSAPwd: "");

            Assert.Contains("Se espera que se proporcione el valor del parámetro SAPWD", output);
            Assert.Contains("Exit code: 2" + Environment.NewLine, output);
        }


        [Fact]
        public void RestoresBakBesideProgramIntoServersBackupFolder()
        {
            File.WriteAllBytes(Path.Combine(AppFolder(), "demo.bak"), _Backup);

            string output = Run("DEMO1");

            Assert.Contains("Proceso Finalizado", output);
            Assert.Contains("Exit code: 17" + Environment.NewLine, output);
            Assert.Equal(_Backup, File.ReadAllBytes(ServerPath("Backup", "demo.bak")));
            Assert.Equal(_Backup, File.ReadAllBytes(ServerPath("Data", "DEMO1.mdf")));
        }


        [Fact]
        public void RestoresIntoBackupFolderOfRegistrySQLPath()
        {
            string sqlPath = Path.Combine(_Folder, "sqlpath");
            // Builds the key LocalMachine\software\microsoft\microsoft sql server\valdatest\setup
            // under the registry folder, with SQLPath as a string value in values.xml.
            string key = Path.Combine(_Folder, "registry", "LocalMachine", "software", "microsoft", "microsoft sql server",
                _InstanceName.ToLowerInvariant(), "setup");
            Directory.CreateDirectory(Path.Combine(sqlPath, "Backup"));
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"SQLPath\" type=\"string\">" + sqlPath + "</value></values>");
            File.WriteAllBytes(Path.Combine(AppFolder(), "demo.bak"), _Backup);

            // Un nombre de más de 20 caracteres se restaura y se valida completo.
            string output = Run("DEMO_SUCURSAL_NORTE_2026");

            Assert.Contains("Exit code: 0" + Environment.NewLine, output);
            Assert.Equal(_Backup, File.ReadAllBytes(Path.Combine(sqlPath, "Backup", "demo.bak")));
            Assert.True(File.Exists(ServerPath("Data", "DEMO_SUCURSAL_NORTE_2026.mdf")));
        }


        [Fact]
        public void ReplacesDemoDatabaseAndKeepsAnyOther()
        {
            File.WriteAllText(ServerPath("Data", "DEMO1.mdf"), "TAPE anterior");
            File.WriteAllText(ServerPath("Data", "Ventas.mdf"), "TAPE ventas");
            File.WriteAllBytes(Path.Combine(AppFolder(), "demo.bak"), _Backup);

            Assert.Contains("Proceso Finalizado", Run("DEMO1"));
            Assert.Contains("Proceso Finalizado", Run("Ventas"));

            Assert.Equal(_Backup, File.ReadAllBytes(ServerPath("Data", "DEMO1.mdf")));
            Assert.Equal("TAPE ventas", File.ReadAllText(ServerPath("Data", "Ventas.mdf")));
        }


        [Fact]
        public void FileThatIsNotABackupEndsWithServersErrorNumber()
        {
            File.WriteAllText(Path.Combine(AppFolder(), "demo.bak"), "no es un respaldo");

            string output = Run("DEMO1");

            Assert.Contains("Exit code: 3241" + Environment.NewLine, output);
            Assert.False(File.Exists(ServerPath("Data", "DEMO1.mdf")));
        }


        [Fact]
        public void WrongSAPasswordKeepsBakBesideProgram()
        {
            File.WriteAllBytes(Path.Combine(AppFolder(), "demo.bak"), _Backup);

            string output = Run("DEMO1", valSAPwd: "Mala");

            Assert.Contains("Exit code: 4" + Environment.NewLine, output);
            Assert.Equal(_Backup, File.ReadAllBytes(Path.Combine(AppFolder(), "demo.bak")));
        }


        [Fact]
        public void RestoresBakUnpackedFromZip()
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(AppFolder(), "demo.zip"), ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry("demo.bak").Open())
            {
                entry.Write(_Backup, 0, _Backup.Length);
            }

            string output = Run("DEMO1");

            Assert.Contains("Proceso Finalizado", output);
            Assert.Equal(_Backup, File.ReadAllBytes(ServerPath("Data", "DEMO1.mdf")));

            // Iniciado desde otra carpeta, descomprime igual junto al programa.
            File.Delete(Path.Combine(AppFolder(), "demo.bak"));
            // demo.bak was deleted above, so this run must unpack it again, using an absolute zip
            // path from a different working directory.
            output = Run("DEMO2", valZipName: Path.Combine(AppFolder(), "demo.zip"), valWorkingDirectory: _Folder);

            Assert.Contains("Proceso Finalizado", output);
            Assert.Equal(_Backup, File.ReadAllBytes(ServerPath("Data", "DEMO2.mdf")));
        }


        [Fact]
        public void MissingZipEndsWithExitCode3()
        {
            string output = Run("DEMO1", valZipName: "noexiste.zip");

            Assert.Contains("No se pudieron desempaquetar", output);
            Assert.Contains("Exit code: 3" + Environment.NewLine, output);
        }
    }
}
