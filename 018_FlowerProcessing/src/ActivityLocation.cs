/*
 * Records where an activity sits in workflow source: statement type and index.
 */
using Flower.Workflow;

namespace Flower.Processing
{
	public class ActivityLocation
	{
		internal ActivityLocation()
		{
		}

		public string StatementType { get; internal set; }
		public int StatementIndex { get; internal set; }
	}
}
