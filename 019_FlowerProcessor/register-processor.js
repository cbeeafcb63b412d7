// Registers the processor "Main" of Flower.Processor.config in the directory: its entry, whose
// configuration tells the directory how to call it (the "processor" object, IProcessor at
// net.tcp://127.0.0.1:8094/Processor), the folders of its processes (Suspended holds the links @Suspend
// makes), and its link under /Processors/Active, from which processes are given to processors.
// Run it once with the management console while the services host runs, before the processor starts.
var name = "Main";

var processor = new Processor();
processor.name = name;
processor.configuration = xml(
  '<objects xmlns="http://www.springframework.net">' +
  ' <object id="processor" type="Flower.Directory.Host.Default.ProcessorClient, Flower.Directory.Host.Default">' +
  '  <constructor-arg name="binding">' +
  '   <object type="System.ServiceModel.NetTcpBinding, System.ServiceModel"><constructor-arg name="securityMode" value="None" /></object>' +
  '  </constructor-arg>' +
  '  <constructor-arg name="remoteAddress">' +
  '   <object type="System.ServiceModel.EndpointAddress, System.ServiceModel"><constructor-arg name="uri" value="net.tcp://127.0.0.1:8094/Processor" /></object>' +
  '  </constructor-arg>' +
  ' </object>' +
  '</objects>', BLOB_FORMAT_TEXT);
var processorId = $dir.save("/Processors", processor);

["Pending", "Running", "Waiting", "Finished", "Broken", "Suspended"].forEach(function (status) {
  var folder = new Folder();
  folder.name = status;
  $dir.save("/Processors/" + name, folder);
});

if (!$dir.exists("/Processors/Active")) {
  var active = new Folder();
  active.name = "Active";
  $dir.save("/Processors", active);
}
var link = new Link();
link.name = name;
link.target = processorId;
$dir.save("/Processors/Active", link);

println("Processor " + name + " registered.");
