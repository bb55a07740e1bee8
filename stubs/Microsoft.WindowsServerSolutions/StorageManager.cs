// Stand-in for the Windows Server Solutions storage provider. The disks come from the machine
// description, machine.xml beside this assembly (its Disk elements). While connected, the
// storage manager follows changes to that file: a disk added or removed raises CollectionChanged,
// a changed status raises PropertyChanged("CurrentStatus").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.WindowsServerSolutions.Common.ProviderFramework;

namespace Microsoft.WindowsServerSolutions.Common
{
    public static class WindowsServerSolutionsEnvironment
    {
        public static void Initialize() { }
    }
}

namespace Microsoft.WindowsServerSolutions.Common.ProviderFramework
{
    public class ThreadSafeReadOnlyObservableCollection<T> : IEnumerable<T>, INotifyCollectionChanged
    {
        private readonly List<T> _items = new List<T>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        // Enumerates a copy, so that the collection may change meanwhile.
        public IEnumerator<T> GetEnumerator()
        {
            lock (_items) return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Change(NotifyCollectionChangedAction action, T item)
        {
            lock (_items)
            {
                if (action == NotifyCollectionChangedAction.Add) _items.Add(item);
                else _items.Remove(item);
            }
            NotifyCollectionChangedEventHandler handler = CollectionChanged;
            if (handler != null) handler(this, new NotifyCollectionChangedEventArgs(action, item));
        }
    }
}

namespace Microsoft.WindowsServerSolutions.Storage
{
    public enum DiskStatus { Healthy, Unhealthy, Missing, FaultTolerant, Unsupported, Ignored }

    public class Disk : INotifyPropertyChanged
    {
        private DiskStatus _currentStatus;

        internal Disk(Guid diskGuid, string friendlyName, DiskStatus currentStatus)
        {
            DiskGuid = diskGuid;
            FriendlyName = friendlyName;
            _currentStatus = currentStatus;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid DiskGuid { get; private set; }
        public string FriendlyName { get; private set; }

        public DiskStatus CurrentStatus
        {
            get { return _currentStatus; }
            internal set
            {
                if (_currentStatus == value) return;
                _currentStatus = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("CurrentStatus"));
            }
        }
    }

    public class StorageManager : IDisposable
    {
        private readonly ThreadSafeReadOnlyObservableCollection<Disk> _disks = new ThreadSafeReadOnlyObservableCollection<Disk>();
        private readonly object _refreshLock = new object();
        private string _description;
        private Timer _timer;

        public ThreadSafeReadOnlyObservableCollection<Disk> Disks { get { return _disks; } }

        public void Connect()
        {
            Refresh(null);
            _timer = new Timer(Refresh, null, 200, 200);
        }

        public void Dispose()
        {
            if (_timer != null) _timer.Dispose();
        }

        // Rereads the machine description and reports what changed since the last reading.
        private void Refresh(object state)
        {
            lock (_refreshLock)
            {
                string description;
                List<Disk> disks;
                try
                {
                    description = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(StorageManager).Assembly.Location), "machine.xml"));
                    if (description == _description) return;
                    disks = XDocument.Parse(description).Root.Elements("Disk").Select(element => new Disk(
                        Guid.Parse(element.Attribute("DiskGuid").Value),
                        (string)element.Attribute("FriendlyName"),
                        (DiskStatus)Enum.Parse(typeof(DiskStatus), element.Attribute("CurrentStatus").Value))).ToList();
                }
                catch (Exception)
                {
                    if (_description == null) throw;
                    return;  // Being rewritten or mistyped: read again at the next tick.
                }
                _description = description;

                foreach (Disk disk in disks)
                {
                    Disk known = _disks.FirstOrDefault(d => d.DiskGuid == disk.DiskGuid);
                    if (known == null)
                        _disks.Change(NotifyCollectionChangedAction.Add, disk);
                    else
                        known.CurrentStatus = disk.CurrentStatus;
                }
                foreach (Disk disk in _disks.Where(d => !disks.Any(p => p.DiskGuid == d.DiskGuid)).ToList())
                    _disks.Change(NotifyCollectionChangedAction.Remove, disk);
            }
        }
    }
}
