/*
 * Three constant folder path segments, each starting with a slash, named for waiters.
 */
namespace Flower.Directory.Scripting.Functions.Waiting
{
	static class WaitingFolders
	{
		public const string GetWaiters = "/GetWaiters";
		public const string PutWaiters = "/PutWaiters";
		public const string Waiters = "/Waiters";
	}
}
