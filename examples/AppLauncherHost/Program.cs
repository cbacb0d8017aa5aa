/*
 * Example host: does the controller host's part to start the AppLauncher extension and no more.
 * It builds the SDK's arguments, constructs the extension, restores the saved values, lets the
 * licence be checked and initializes it, then reads commands from standard input:
 *   set KEY VALUE   the value of a configuration item, sent with the next apply
 *   apply [STEP]    applies the values set since the last apply (STEP defaults to DeviceSetup)
 *   press N         presses button N
 *   quit
 * It prints the configuration items, the errors an apply returns, the device's state and the UI
 * values when they change. Usage: AppLauncherHost [saved values file]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Host;
using SOLNOTEC.SDK.AndroidTV.AppLauncher;

var configuration = new DataDrivenConfigurationController(args.Length > 0 ? args[0] : "appLauncher.state.json");
var licensing = new HostLicensing();
var driver = new Extension(new DriverControllerCreationArgs(configuration), new DriverImplementationResources(licensing));
configuration.Restore();
licensing.AnswerPending();
driver.onInitialize();
Console.WriteLine("ui " + string.Join(", ", driver.UiValues.Where(v => !Equals(v.Value, string.Empty)).Select(v => $"{v.Key} = {v.Value}")));
driver.UiValueChanged += (key, value) => Console.WriteLine($"ui {key} = {value}");
driver.DefinitionChanged += (sender, e) => Console.WriteLine($"definition changed: {e.ItemCount} items");

foreach (var item in configuration.Items)
    Console.WriteLine($"item {item.Key} \"{item.Label}\" default \"{item.Default}\": {item.Description}");

string shown = string.Empty;
using var watch = new Timer(_ => {
    var d = driver.Device;
    string state = $"device available={d.isAvailable} availabilityState={d.availabilityState} url={d.URL}";
    if (Interlocked.Exchange(ref shown, state) != state) Console.WriteLine(state);
}, null, 0, 250);

var values = new Dictionary<string, DriverEntityValue?>();
string line;
while ((line = Console.ReadLine()) != null) {
    string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    switch (words[0]) {
        case "set" when words.Length > 1:
            values[words[1]] = new DriverEntityValue(words.Length > 2 ? words[2] : string.Empty);
            break;
        case "apply":
            var errors = configuration.Apply(words.Length > 1 ? words[1] : "DeviceSetup", values);
            values = new Dictionary<string, DriverEntityValue?>();
            Console.WriteLine(errors == null ? "apply: no errors" : "apply errors: " + string.Join(", ", errors.Errors.Select(e => $"{e.Key}={e.Value}")));
            break;
        case "press" when words.Length > 1:
            if (!driver.InvokeAction("AppLauncher" + words[1])) Console.WriteLine($"no button {words[1]}");
            break;
        case "quit":
            driver.Dispose();
            return;
        default:
            Console.WriteLine("commands: set KEY VALUE | apply [STEP] | press N | quit");
            break;
    }
}
driver.Dispose();
