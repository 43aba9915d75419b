// Stand-in for the AldaLio installer that the update card offers: it records the command line it
// was started with (the app passes /S /UPDATE /WAITPID=… /D=…) and exits without installing.
var log = Environment.GetEnvironmentVariable("ALDALIO_INSTALLER_LOG") ?? Path.Combine(Path.GetTempPath(), "aldalio-installer.log");
File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {Environment.CommandLine}{Environment.NewLine}");
