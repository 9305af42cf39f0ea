using System;

namespace CommonUtilities.Misc
{
	#region ISerie
	/// <summary>
	/// Defines the minimal and basic operations of a serie.
	/// A Serie is a collection of sampled data
	/// </summary>
	public interface ISerie:IDisposable {
		event EventHandler <SerieEventArgs> ItemAdded;
		event EventHandler <SerieEventArgs> ItemsListChanged;

		string Name { get; }
		/// <summary>
		/// Lock object for callers that read or change the series from several threads.
		/// </summary>
		object SyncObj{get;}
 		double this[int index]{get;}
		int Count { get;}
		bool IsReadOnly{get;}

		void Add(double item);
		void Clear();
        double[] ToArray();
	}
	#endregion
}
