// Imports the assemblies given as arguments (paths of .dll files) into the directory: their images
// under /Assemblies and their workflows under /Workflows (BubbleSort: /Workflows/FlowerSamples/BubbleSort).
importAssemblies($args);
