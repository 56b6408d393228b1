// Plays the phone app's part: wires the services from the settings folder (RELIQUARY_CONFIG_DIR),
// starts the mobile shell and prints the title of the page it lands on.
using Reliquary.Core;
using Reliquary.Shared.Platform;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels.Mobile;

var config = AppConfig.Load();
// The phone has no git.
var svc = new AppServices(config, new FileSecretStore(config.Dir), locateGit: false);
var platform = MobilePlatform.Null(Path.Combine(config.Dir, "cache"));
var shell = new MobileShellViewModel(svc, platform);
await shell.StartAsync();
Console.WriteLine(shell.Title);
