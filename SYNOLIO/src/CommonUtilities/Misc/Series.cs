using System;
using System.Collections;
using System.Collections.Generic;

namespace CommonUtilities.Misc
{
    public class SerieEventArgs : EventArgs
    {
        protected readonly int _index;
        protected readonly double _value;

        public SerieEventArgs(int index, double value)
        {
            _index = index;
            _value = value;
        }

        public int Index
        {
            get { return _index; }
        }

        public double Value
        {
            get { return _value; }
        }
    }

    /// <summary>
    /// Implements a serie (one dimension collection) similar to MATLAB
    /// </summary>
    public class Serie : ISerie, IDisposable
    {
        /// <summary>
        /// Bounded, lock-guarded list of doubles. When full, the oldest items are dropped in blocks
        /// of about 20% of capacity.
        /// </summary>
        protected readonly string _name;
        protected readonly object _syncObj = new object();

        protected List<double> _items;
        /// <summary>
        /// The default capacity is int.MaxValue, so a serie without an explicit capacity is never
        /// trimmed in practice.
        /// </summary>
        protected int _capacity = int.MaxValue;
        protected bool _isReadOnly;

		private bool disposed = false;

        public event EventHandler<SerieEventArgs> ItemAdded;
        public event EventHandler<SerieEventArgs> ItemsListChanged;

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="name">Serie name</param>
        /// <param name="serie">Serie to copy from</param>
        public Serie(string name, ISerie serie)
            : this(name, serie.ToArray())
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Serie name</param>
        /// <param name="items">Initial items</param>
        public Serie(string name, ICollection<double>items)
        {
            _name = name;
            // Copies the given items and keeps the unlimited capacity, whatever the item count.
            _items = new List<double>(items);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Serie name</param>
        /// <param name="capacity">Serie capacity</param>
        public Serie(string name, int capacity)
        {
            _name = name;
            _items = new List<double>();
            _capacity = capacity;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Serie name</param>
        public Serie(string name)
        {
            _name = name;
            _items = new List<double>();
        }

        #region ISerie Members

        /// <summary>
        /// Gets serie name
        /// </summary>
        public string Name
        {
            get { return _name; }
        }
        
        /// <summary>
        /// Gets serie syncronization object
        /// </summary>
        public object SyncObj
        {
            get { return _syncObj; }
        }

        /// <summary>
        /// Indexer method
        /// </summary>
        /// <param name="index">item index</param>
        /// <returns>Item</returns>
        public double this[int index]
        {
            get
            {
                lock (_syncObj)
                {
                    return _items[index];
                }
            }
            set 
            {
                if ( IsReadOnly )
                    throw new InvalidOperationException("Serie "+Name+" is read only.");

                lock (_syncObj)
                {
                    _items[index] = value;
                }
                // Raised after the lock is released, unlike the events in Add(double).
                if (ItemsListChanged != null)
                    ItemsListChanged(this, new SerieEventArgs(index, value));
            }
        }

        /// <summary>
        /// Get's serie's count
        /// </summary>
        public int Count
        {
            get { lock(_syncObj) { return _items.Count; }}
        }

        /// <summary>
        /// Gets or sets the serie capacity
        /// Setting capacity less than current capacity results in the serie overlapped
        /// </summary>
        public int Capacity 
        {
            get { lock (_syncObj) { return _capacity; } }
            set 
            {
                lock (_syncObj)  
                {  
                    _capacity = value;
                    // Shrinking drops the oldest items. Example: 10 items and a new capacity of 6
                    // remove the first 4.
                    int exceded = _items.Count - _capacity;
                    if (exceded > 0) 
                    {
                        _items.RemoveRange(0, exceded);
                        _items.TrimExcess();
                    } 
                    else
                    {
                        // List.Capacity rejects a value below Count, but this branch runs only
                        // when Count <= _capacity.
                        _items.Capacity = _capacity; 
                    }
                } 
            }
        }

        /// <summary>
        /// Gets read only status
        /// If Serie is Read only, added members are prevented
        /// </summary>
        public bool IsReadOnly
        {
            get { return _isReadOnly; }
        }

        /// <summary>
        /// One dimension values Array
        /// </summary>
        /// <returns>A one dimension array</returns>
        public double[] ToArray() 
        {
            lock (_syncObj) 
            {
                return _items.ToArray();
            }
        }

        /// <summary>
        /// Add a new item to the Serie
        /// </summary>
        /// <param name="item">Item to add</param>
        public void Add(double item)
        {
            if (IsReadOnly)
                throw new InvalidOperationException("Serie " + Name + " is read only.");

            lock (_syncObj)
            { 
                //if not enough space, delete 20% of series capacity, always deleting at least one
                if (!(_items.Count < _capacity))
                {
                    // Convert.ToInt32 rounds to the nearest integer, halves to even. Capacity 10
                    // removes 2, capacity 13 removes 3 (2.6), and capacity 2 gives 0, which is
                    // forced up to 1.
                    int n = Convert.ToInt32(_capacity * 0.2);
                    n = n == 0 ? 1 : n;
                    _items.RemoveRange(0, n);
                }
                _items.Add(item);
            }

            if (ItemAdded != null)
            {
                lock (_syncObj)
                {
                    // The item was just appended, so LastIndexOf returns Count - 1. Handlers run
                    // while the lock is held: they may read this serie on the same thread, but
                    // other threads using it wait.
                    ItemAdded(this, new SerieEventArgs(_items.LastIndexOf(item), item));
                }
            }

            if (ItemsListChanged != null)
            {
                lock (_syncObj)
                {
                    ItemsListChanged(this, new SerieEventArgs(_items.LastIndexOf(item), item));
                }
            }
        }

        /// <summary>
        /// Add a collection of items to the Serie
        /// </summary>
        /// <param name="items">Items collection</param>
        public void Add(ICollection<double>items)
        {
            if (IsReadOnly)
                throw new InvalidOperationException("Serie " + Name + " is read only.");

            lock (_syncObj)
            {
                // A batch larger than capacity replaces all existing items. Example: capacity 10
                // and 15 new items remove 5 + 2 = 7, keeping the newest 8.
                if (items.Count > _capacity)
                {
                    _items.Clear();
                    _items.AddRange(items);
                    int n = _items.Count - _capacity;
                    n += Convert.ToInt32(_capacity * 0.2);
                    _items.RemoveRange(0, n);
                    _items.TrimExcess();
                }
                else if (!(_items.Count < _capacity))
                {
                    //if not enough space, delete 20% of series capacity, or the overflow when the
                    //batch is larger
                    int n = Convert.ToInt32(_capacity * 0.2);
                    n = n == 0 ? 1 : n;
                    n = Math.Max(n, _items.Count + items.Count - _capacity);
                    _items.RemoveRange(0, n);
                    _items.AddRange(items);
                }
                else if (!(_items.Count + items.Count < _capacity))
                {
                    // Removes the overflow plus 20% of capacity, at most all held items. Example:
                    // capacity 10, 6 held, 5 added: 1 + 2 = 3 removed, leaving 3 + 5 = 8.
                    int n = _items.Count + items.Count - _capacity;
                    n += Convert.ToInt32(_capacity * 0.2);
                    n = Math.Min(n, _items.Count);
                    _items.RemoveRange(0, n);
                    _items.AddRange(items);
                }
                else 
                {
                    _items.AddRange(items);
                }
            }

            // Index -1 and NaN mark a bulk change with no single item.
            if (ItemsListChanged != null)
                ItemsListChanged(this, new SerieEventArgs(-1, double.NaN));
        }

        /// <summary>
        /// Removes all items from Serie
        /// </summary>
        public void Clear()
        {
            if (IsReadOnly)
                throw new InvalidOperationException("Serie " + Name + " is read only.");

            lock (_syncObj)
            {
                _items.Clear();
            }

            if (ItemsListChanged != null)
                ItemsListChanged(this, new SerieEventArgs(-1, double.NaN));
        }

        /// <summary>
        /// Serie enumerator
        /// </summary>
        /// <returns>Enumerator</returns>
        public IEnumerator<double> GetEnumerator()
        {
            lock (_syncObj)
            {
                // The lock covers only creating the enumerator. If the list changes while it is
                // being walked, List's enumerator throws InvalidOperationException.
                return _items.GetEnumerator();
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    lock (_syncObj)
                    {
                        // After disposal the item list is null, so indexing, Count or Add throw
                        // NullReferenceException.
                        _items = null;
                    }
                    
                    if (ItemAdded != null)
                        foreach (Delegate d in ItemAdded.GetInvocationList())
                            ItemAdded -= (EventHandler<SerieEventArgs>)d;
                    
                    if (ItemsListChanged != null)
                        foreach (Delegate d in ItemsListChanged.GetInvocationList())
                            ItemsListChanged -= (EventHandler<SerieEventArgs>)d;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Implements a low-pass filter serie, 
    /// a base serie must exist to be used by the filter serie
    /// </summary>
    public class SignalFilterSerie : ISerie, IDisposable
    {
        private const double FEpsilon = 0.00001;
        private const double Epsilon = 0.000001;
        private readonly ISerie _baseSerie;
        /// <summary>
        /// Holds the low-pass output of _baseSerie and is read-only to callers. Output is rebuilt
        /// when the base list changes and extended when the base adds an item.
        /// </summary>
        private readonly ISerie _innerSerie;

        private double _freq = 1.0;
        private double _sampling = 1.0;
        private double _alpha = 1.0;
		
		private bool disposed=false;

        public SignalFilterSerie(string name, ISerie serie)
        {
            _baseSerie = serie;
            // Starts as a copy of the raw base values. With the default alpha of 1.0 the
            // recurrence gives y[n] = x[n], so this copy already matches the filtered output.
            _innerSerie = new Serie(name, _baseSerie);

            _baseSerie.ItemAdded += new EventHandler<SerieEventArgs>(_baseSerie_ItemAdded);
            _baseSerie.ItemsListChanged += new EventHandler<SerieEventArgs>(_baseSerie_ItemsListChanged);
        }

        public SignalFilterSerie(ISerie serie)
            : this(serie.Name, serie)
        { }

        public SignalFilterSerie(string name, ISerie serie, double alpha)
            : this(name, serie)
        {
            // Values outside (0, 1) are ignored, leaving alpha at 1.0 and the output equal to the
            // input.
            FilterAlpha = alpha;
        }

        public SignalFilterSerie(ISerie serie, double alpha)
            : this(serie.Name, serie, alpha)
        { }

        public SignalFilterSerie(string name, ISerie serie, double freqFilter, double samplingFreq)
            : this(name, serie, CalculateAlpha(freqFilter, samplingFreq))
        {
            // Each setter recomputes alpha from the stored pair. The first one briefly uses the
            // default sampling of 1.0; after both, alpha matches the arguments.
            FreqFilter = freqFilter;
            SamplingFreq = samplingFreq;
        }

        /// <summary>
        /// Stores only alpha. FreqFilter and SamplingFreq keep their defaults of 1.0, so later
        /// setting either one recomputes alpha from those defaults.
        /// </summary>
        public SignalFilterSerie(ISerie serie, double freqFilter, double samplingFreq)
            : this(serie.Name, serie, CalculateAlpha(freqFilter, samplingFreq))
        { }

        public ISerie BaseSerie
        {
            get { return _baseSerie; }
        }

        public double FilterAlpha
        {
            get { return _alpha; }
            private set 
            { 
                //Alpha must be 0 < x < 1
                if (value <= 0.0 || value >= 1.0)
                    return; 
                // An unchanged alpha skips the full recompute in Load.
                if (_alpha == value)
                    return;

                _alpha = value;
                Load();
            }
        }

        public double SamplingFreq
        {
            get { return _sampling; }
            set
            {
                _sampling = value;
                FilterAlpha = CalculateAlpha(FreqFilter, _sampling);
            }
        }

        public double FreqFilter
        {
            get { return _freq; }
            set 
            {
                _freq = value;
                FilterAlpha = CalculateAlpha(_freq, SamplingFreq);
            }
        }

        private void Load()
		{
			_innerSerie.Clear();
			for(int n=0; n < _baseSerie.Count; n++)
				_innerSerie.Add(Filter(n));

			if (ItemsListChanged != null)
				ItemsListChanged(this, new SerieEventArgs(-1, double.NaN));
		}
		
		private double Filter(int index)
		{
            if (index >= _baseSerie.Count)
                throw new IndexOutOfRangeException("At index " + index);

            if (index>0)
            {
                // Exponential smoothing: y[n] = y[n-1] + alpha * (x[n] - y[n-1]). Example:
                // previous 10, input 20, alpha 0.25 gives 12.5.
                try { return this[index - 1] + _alpha * (_baseSerie[index] - this[index - 1]); }
                catch { return 0.0; }
            }
            else
                return _baseSerie[0];
		}
		
		public static double CalculateAlpha(double freqFilter, double samplingFreq)
		{
            // Negative frequency ratios give a negative result, which FilterAlpha also ignores.
            if (Math.Abs(freqFilter) < Epsilon || samplingFreq < Epsilon)
            {
                return double.PositiveInfinity;
            }
            else
            {
                // Example: cutoff 1, sampling 10 gives 1 - exp(-0.628) = 0.466 (about).
                double result = 1.0 - Math.Exp(-2.0 * Math.PI * freqFilter / samplingFreq);
                return result;
            }
		}

		private void _baseSerie_ItemsListChanged(object sender, SerieEventArgs e)
		{
			Load();
		}

		private void _baseSerie_ItemAdded(object sender, SerieEventArgs e)
		{
			double value = Filter(e.Index);
			_innerSerie.Add(value);

			if (ItemAdded != null)
				ItemAdded(this, new SerieEventArgs(e.Index, value));
		}

		#region ISerie Members

        public event EventHandler<SerieEventArgs> ItemAdded;
        public event EventHandler<SerieEventArgs> ItemsListChanged;
        
        public string Name
        {
            get { return _innerSerie.Name; }
        }

        public object SyncObj
        {
            get { return _innerSerie.SyncObj; }
        }

        public double this[int index]
        {
            get { return _innerSerie[index]; }
        }

        public int Count
        {
            get { return _innerSerie.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public void Add(double item)
        {
            throw new InvalidOperationException(Name + " is a read only serie.");
        }

        public void Clear()
        {
            throw new InvalidOperationException(Name + " is a read only serie.");
        }

        public double[] ToArray()
        {
            return _innerSerie.ToArray();
        }
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Disposing the filter also disposes the serie it was built on.
					if (_baseSerie!=null)
						_baseSerie.Dispose();

					if (_innerSerie!=null)
						_innerSerie.Dispose();
				}
			}
		}

		#endregion
	}

    /// <summary>
    /// Implements a series collection as dictionary.
    /// Series are referenced by NAME
    /// </summary>
    public class SeriesCollection : IEnumerable<Serie>
    {
        public event EventHandler<SeriesCollectionEventArgs> SeriesCollectionChaged;
        public event EventHandler<SeriesCollectionEventArgs> SerieAdded;

        /// <summary>
        /// The lock guards only the add, remove and clear operations. Lookups, lengths and
        /// enumeration read the dictionary without it.
        /// </summary>
        protected Dictionary<string, Serie> _series = new Dictionary<string, Serie>();
        protected readonly object _syncObj = new object();


        /// <summary>
        /// Default constructor
        /// </summary>
        public SeriesCollection()
        {         
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="col">Series collection to copy from</param>
        public SeriesCollection(SeriesCollection col)
        {
            // Shares the same Serie instances; adding to one collection's serie changes the
            // other's. Duplicate names throw ArgumentException.
            foreach (Serie s in col)            
                _series.Add(s.Name, s);            
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="series">Dictionary of available series</param>
        public SeriesCollection(Dictionary<string, Serie> series)
        {
            foreach(KeyValuePair<string, Serie> pair in series)            
                _series.Add(pair.Key, pair.Value);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="series">Dictionary of available series</param>
        public SeriesCollection(Dictionary<string, double[]> series)
        {
            foreach (KeyValuePair<string, double[]> pair in series)
            {
                // Each array is copied into a new Serie with unlimited capacity.
                _series.Add(pair.Key, new Serie(pair.Key, pair.Value));
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serieNames">Array of serie names</param>
        public SeriesCollection(string[] serieNames, int serieCapacity)
        {
            foreach(string name in serieNames)            
                _series.Add(name, new Serie(name, serieCapacity));
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serieNames">Array of serie names</param>
        public SeriesCollection(string[] serieNames)
        {
            foreach(string name in serieNames)            
                _series.Add(name, new Serie(name));
        }

        /// <summary>
        /// Gets available serie Names
        /// </summary>
        public string[] SerieNames
        {
            get 
            {
                List<string> names = new List<string>();
                foreach(string key in _series.Keys)
                {
                    names.Add(key);
                }
                return names.ToArray();
            }
        }

        /// <summary>
        /// Indexer method
        /// </summary>
        /// <param name="name">Serie name</param>
        /// <returns>Serie instance</returns>
        public Serie this[string name]
        {
            get { return _series[name]; }
        }

        /// <summary>
        /// Gets series collection series count
        /// </summary>
        public int Count
        {
            get { return _series.Count; }
        }

        /// <summary>
        /// Gets whether the serie collection is empty or not
        /// </summary>
        public bool IsEmpty
        {
            get { return Count <= 0; }
        }

        /// <summary>
        /// Get's the minimum length of all series
        /// since all series should have the same length, this is the serie length
        /// </summary>
        public int MinLength
        {
            get 
            {
                // -1 marks "no serie yet", so an empty collection reports 0. Example: counts 5, 3,
                // 7 give 3.
                int n = -1;
                foreach(Serie serie in _series.Values )
                {
                    n = n < 0 || serie.Count < n ? serie.Count : n;
                }
                return n < 0 ? 0 : n;
            }
        }

        /// <summary>
        /// Get's the maximum length of all series
        /// </summary>
        public int MaxLength
        {
            get 
            {
                int n = 0;
                foreach (Serie serie in _series.Values)
                {
                    n = serie.Count > n ? serie.Count : n;
                }
                return n;
            }
        }

        /// <summary>
        /// Add a serie to the dictionary
        /// </summary>
        /// <param name="serie">Serie to add </param>
        public void Add(Serie serie)
        {
            lock (_syncObj)
            {  
                // A duplicate name throws ArgumentException and no event is raised.
                _series.Add(serie.Name, serie);
            }
            if (SerieAdded != null)
                SerieAdded(this, new SeriesCollectionEventArgs(serie.Name));
        }

        /// <summary>
        /// Adds a collection of series
        /// </summary>
        /// <param name="series">Array of series to add</param>
        public void AddRange(ICollection<Serie> series)
        {
            lock (_syncObj)
            {  
                foreach (Serie serie in series)
                   _series.Add(serie.Name, serie);
            }
            if (SeriesCollectionChaged != null)
                SeriesCollectionChaged(this, new SeriesCollectionEventArgs(null));
        }

        /// <summary>
        /// Removes a serie by its name
        /// </summary>
        /// <param name="name">Name of the serie to be removed</param>
        public void RemoveByName(string name)
        {
            bool ok = false;
            lock (_syncObj)
            {  
                if (_series.ContainsKey(name))
                {
                    _series.Remove(name);
                    ok = true;
                }
            }
            if (ok && SeriesCollectionChaged != null)
                SeriesCollectionChaged(this, new SeriesCollectionEventArgs(name));
        }

        /// <summary>
        /// Search if a serie is currently registered in the series collection
        /// </summary>
        /// <param name="name">Name of the serie to search</param>
        /// <returns>Result of the search</returns>
        public bool Contains(string name)
        {
            return _series.ContainsKey(name);
        }

        /// <summary>
        /// Clear the series
        /// </summary>
        public void Clear()
        {
            lock (_syncObj)
            {
                _series.Clear();
            }
            if (SeriesCollectionChaged != null)
                SeriesCollectionChaged(this, new SeriesCollectionEventArgs(null));
        }

        public Dictionary<string, double[]> GetAllSeriesItems()
        {
            Dictionary<string, double[]> values = new Dictionary<string, double[]>();
            foreach (Serie s in _series.Values)
            {
                values.Add(s.Name, s.ToArray());
            }
            return values;
        }

        /// <summary>
        /// Filters the series collection and returns a new series collection filtered
        /// All series must have the same length, therefore the length of resulted series
        /// is the length of all original series
        /// </summary>
        /// <param name="conditions">Filtering conditions</param>
        /// <returns>Filtered series collection</returns>
        public SeriesCollection Filter(params FilterCondition[] conditions)
        {
            // Create a new Series collection
            // to return as result
            SeriesCollection newCollection = new SeriesCollection(this.SerieNames);

            // Create the filter conditions collection
            // filter condition => Serie collection
            Dictionary<FilterCondition, List<Serie>> conditionsCollection 
                = new Dictionary<FilterCondition, List<Serie>>();

            // For each available FilterCondition, 
            // try to locate in the series collection the series to check for the filter condition
            foreach (FilterCondition cond in conditions)
            {
                // A condition with any unknown name is left out entirely.
                foreach (string variableName in cond.Variables)
                {
                    // if the variable is not contains, 
                    // don't process this filter condition
                    if (!this.Contains(variableName))
                    {
                        conditionsCollection.Remove(cond);
                        break;
                    }

                    // Create a List to count existing series for the condition
                    if (!conditionsCollection.ContainsKey(cond))
                        conditionsCollection.Add(cond, new List<Serie>());

                    // Adds the serie to the conditions collection 
                    conditionsCollection[cond].Add(_series[variableName]);
                }
            }

            // Pass by all series elements, evaluating filter condition
            // determining indexes with series to retain in the new collection
            List<int> indexes = new List<int>();

            // Rows past the shortest serie are never tested, so longer series lose their tail in
            // the result.
            for (int n = 0; n < this.MinLength; n++ )
            {
                // With no usable conditions, result stays false and the returned collection has no
                // rows.
                bool result = false;
                // Evaluate all conditions in the conditions collection
                // for all values
                foreach (KeyValuePair<FilterCondition, List<Serie>> data in conditionsCollection)
                {
                    FilterCondition cond = data.Key;
                    List<Serie> variables = data.Value;

                    double[] values = new double[variables.Count];

                    // Join the values for all variables in a sigle array
                    for (int j = 0; j < variables.Count; j++)
                    {
                        values[j] = variables[j][n];
                    }

                    // Evaluate condition, if it is false
                    // don't evaluate any other condition
                    result = cond.Evaluate(values);
                    // Conditions combine as AND: the first false one rejects the row.
                    if (!result)
                        break;
                }
                // Once the condition was tested on all series with all conditions
                // if was true, added the index to index collection
                if (result)
                    indexes.Add(n);
            }

            // The index collection have all index that should be used to construct the new Series
            // for each index, add the corresponding
            foreach (int index in indexes)
            {
                // Loop for every series in the SerieCollection
                foreach (Serie serie in _series.Values)
                {
                    //Adds to the new serie the item at i index
                    newCollection[serie.Name].Add(serie[index]);
                }
            }
            
            // return filtered serie collection
            return newCollection;
        }

        #region IEnumerable<Serie> Members

        public IEnumerator<Serie> GetEnumerator()
        {
            return new SeriesCollectionEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    public class SeriesCollectionEnumerator : IEnumerator<Serie>
    {
        SeriesCollection _series;
        ArrayList _array = new ArrayList();
        int idx = -1;

        private bool disposed = false;

        public SeriesCollectionEnumerator(SeriesCollection series)
        {
            _series = series;
            // Names are captured once. A serie removed afterwards makes Current throw
            // KeyNotFoundException, and one added afterwards is not visited.
            _array.AddRange(_series.SerieNames);
        }

        #region IEnumerator<Serie> Members

        public Serie Current
        {
            // Reading Current before the first MoveNext, or after the last, throws from ArrayList.
            get { return _series[_array[idx].ToString()]; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    _array = null;
                    _series = null;
                }
            }
        }
        #endregion


        #region IEnumerator Members

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            return ++idx < _array.Count;
        }

        public void Reset()
        {
            idx = -1;
        }

        #endregion
    }

    public class SeriesCollectionEventArgs : EventArgs
    {
        protected readonly string _name;
        public SeriesCollectionEventArgs(string name)
        {
            _name = name;
        }
 

        public string SerieName
        {
            get { return _name; }
        }
    }

}
