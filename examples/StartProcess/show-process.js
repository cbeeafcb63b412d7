// Shows the process given as argument (its pid, e.g. #37): its path (the folder names its status),
// its last state and the lines of its log (the local set Log).
var pid = $args[0];
println($dir.getPathById(pid));
println($dir.getChildren(pid, DET_STATE, SORT_BY_CREATION_TIMESTAMP, DESC, 0, 1)[0].data);
$dir.getChildren("/Sets/Local/" + pid + "/Log", DET_MESSAGE, SORT_BY_CREATION_TIMESTAMP, ASC, 0, 1000).forEach(function (m) {
  println(m.data);
});
