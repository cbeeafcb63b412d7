// Saves the service containers the samples use, from the Spring XML files beside this script (give their
// folder as the argument, e.g. 032_SampleWorkflows/bin/Debug/net48/SamplesSetup):
//   /Services/Samples/Hosts    "Echo": the ServiceHostConfiguration of the Echo service (net.tcp://127.0.0.1:8095/Samples/Echo),
//                              opened by a services host whose HostedServices lists "Samples/Hosts/Echo";
//   /Services/Samples/Clients  "Echo": the client ForkBomb calls;
//   /Services/Tests/Callback   "Queue": the callback queue of the client that starts Callback (net.tcp://127.0.0.1:8096/Callback).
// Run it once with the management console while the services host runs.
var dir = $args.length > 0 ? $args[0] : ".";

function saveFolder(parent, name) {
  if (!$dir.exists(parent + "/" + name)) {
    var folder = new Folder();
    folder.name = name;
    $dir.save(parent, folder);
  }
}

// A container saved before is updated, so the script can be run again after editing the files.
function saveContainer(parent, name, file) {
  var container = $dir.exists(parent + "/" + name) ? $dir.get(parent + "/" + name) : new ServiceContainer();
  container.name = name;
  container.configuration = xml($fs.readText(dir + "/" + file), BLOB_FORMAT_TEXT);
  $dir.save(parent, container);
  println(parent + "/" + name + " saved.");
}

saveFolder("/Services", "Samples");
saveFolder("/Services", "Tests");
saveContainer("/Services/Samples", "Hosts", "Samples.Hosts.xml");
saveContainer("/Services/Samples", "Clients", "Samples.Clients.xml");
saveContainer("/Services/Tests", "Callback", "Tests.Callback.xml");
