/* Working path shown in the console prompt. */
var $wd = "/";
