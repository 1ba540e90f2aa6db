using System;
using System.Windows.Forms;

namespace reconfigurator
{
	/// <summary>
	/// A progress bar driven by costs: SetCost gives the whole work, AddCost adds to it, Update
	/// sets the work done (one unit more, or a value), Complete fills the bar and Clear empties it.
	/// </summary>
	public class Progress
	{
		private const int Scale = 1000;
		private long cost;
		private long done;

		public ProgressBar ProgressBar { get; set; }

		public void SetCost(long cost)
		{
			this.cost = cost;
			Update(0);
		}

		public void AddCost(long cost)
		{
			this.cost += cost;
			Update(done);
		}

		public void Update()
		{
			Update(done + 1);
		}

		public void Update(long done)
		{
			this.done = Math.Max(0, Math.Min(done, cost));
			ProgressBar.Maximum = Scale;
			ProgressBar.Value = 0 < cost ? (int)(this.done * Scale / cost) : 0;
		}

		public void Complete()
		{
			Update(cost);
		}

		public void Clear()
		{
			SetCost(0);
		}
	}
}
