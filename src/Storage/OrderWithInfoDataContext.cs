/*
 * Maps four local database tables onto LINQ to SQL entity classes and exposes them through one
 * DataContext type. BonusItem is keyed by order id, ReportItem by a database-generated integer,
 * and BatchOperation is a parent row whose BatchItem children point back to it through a shared
 * TransactionId. Every mapped setter compares the new value with the old one, raises
 * PropertyChanging before the write and PropertyChanged after it. The DataContext's change tracker
 * relies on these events to record original values and to find the rows that SubmitChanges must
 * update.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;
using System.Data;
using System.Data.SqlServerCe;

namespace Resto.Front.Api.RenvoLor.Storage
{
    /// <summary>
    /// Typed DataContext whose table properties give queries and inserts over the four entity
    /// classes; each instance tracks changes only for entities it loaded or was given.
    /// </summary>
    public class OrderWithInfoDataContext : DataContext
    {
        /// <summary>
        /// One attribute-based mapping source is shared by every instance, so the mapping
        /// attributes on the entity classes are read once per process rather than once per context.
        /// </summary>
        private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();

        public OrderWithInfoDataContext(string connection) : 
                base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Used with an already created connection, so several short-lived contexts can share one
        /// physical connection.
        /// </summary>
        public OrderWithInfoDataContext(System.Data.IDbConnection connection) : 
                base(connection, mappingSource)
        {
        }

        /// <summary>
        /// The two overloads taking a MappingSource let a caller replace the attribute mapping; the
        /// single-argument overloads always use the shared static one.
        /// </summary>
        public OrderWithInfoDataContext(string connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
                base(connection, mappingSource)
        {
        }

        public OrderWithInfoDataContext(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
                base(connection, mappingSource)
        {
        }

        /// <summary>
        /// GetTable returns the table bound to this context, so queries and InsertOnSubmit calls
        /// made through it are tracked and written by this context's SubmitChanges.
        /// </summary>
        public System.Data.Linq.Table<BonusItem> BonusItem
        {
            get
            {
                return this.GetTable<BonusItem>();
            }
        }

        public System.Data.Linq.Table<ReportItem> ReportItem
        {
            get
            {
                return this.GetTable<ReportItem>();
            }
        }

        /// <summary>
        /// Child rows of BatchOperation; they can be queried directly or reached through
        /// BatchOperation.BatchItem.
        /// </summary>
        public System.Data.Linq.Table<BatchItem> BatchItem
        {
            get
            {
                return this.GetTable<BatchItem>();
            }
        }

        /// <summary>
        /// Parent rows for batches; loading one gives access to its items through the association
        /// on TransactionId.
        /// </summary>
        public System.Data.Linq.Table<BatchOperation> BatchOperation
        {
            get
            {
                return this.GetTable<BatchOperation>();
            }
        }
    }

    /// <summary>
    /// Row holding the card and customer data for one order, with the accrued sum and a processed
    /// flag; OrderId is the only key, so there is at most one row per order.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name="")]
    public class BonusItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// A PropertyChanging event with an empty property name means that any property may be
        /// about to change; one shared instance avoids allocating a new one per write.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private System.Guid _OrderId;
        
        private string _Card;
        
        /// <summary>
        /// Backing field of the TransactionId property; the mapped column takes the property's
        /// name, not the field's.
        /// </summary>
        private System.Guid _Transaction;
        
        private string _Track;
        
        private decimal _Sum;
        
        private bool _IsProcessed;

        private string _Surname;

        public BonusItem()
        {
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderId", IsPrimaryKey=true)]
        public System.Guid OrderId
        {
            get
            {
                return this._OrderId;
            }
            set
            {
                // Writing the value it already holds does nothing: no events fire, so the change
                // tracker does not mark the row as modified.
                if ((this._OrderId != value))
                {
                    // Raised before the field changes so a listener such as the change tracker can
                    // still read the original value.
                    this.SendPropertyChanging();
                    this._OrderId = value;
                    this.SendPropertyChanged("OrderId");
                }
            }
        }

        /// <summary>
        /// CanBeNull=false declares the column as not nullable, so inserting a row whose Card is
        /// null fails when the database is created or written to.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Card", CanBeNull=false)]
        public string Card
        {
            get
            {
                return this._Card;
            }
            set
            {
                if ((this._Card != value))
                {
                    this.SendPropertyChanging();
                    this._Card = value;
                    this.SendPropertyChanged("Card");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Transaction")]
        public System.Guid TransactionId
        {
            get
            {
                return this._Transaction;
            }
            set
            {
                if ((this._Transaction != value))
                {
                    this.SendPropertyChanging();
                    this._Transaction = value;
                    this.SendPropertyChanged("TransactionId");
                }
            }
        }
        
        /// <summary>
        /// The property is exposed as Name but stored in _Track; the column follows the property
        /// name, and _Track is only where the value lives in memory.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Track")]
        public string Name
        {
            get
            {
                return this._Track;
            }
            set
            {
                if ((this._Track != value))
                {
                    this.SendPropertyChanging();
                    this._Track = value;
                    this.SendPropertyChanged("Name");
                }
            }
        }
        
        /// <summary>
        /// Starts at zero when the row is added and gets its final value when the order is marked
        /// processed.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Sum")]
        public decimal Sum
        {
            get
            {
                return this._Sum;
            }
            set
            {
                if ((this._Sum != value))
                {
                    this.SendPropertyChanging();
                    this._Sum = value;
                    this.SendPropertyChanged("Sum");
                }
            }
        }
        
        /// <summary>
        /// Separates orders still waiting to be handled from those already handled; queries for
        /// pending work filter on this flag.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsProcessed")]
        public bool IsProcessed
        {
            get
            {
                return this._IsProcessed;
            }
            set
            {
                if ((this._IsProcessed != value))
                {
                    this.SendPropertyChanging();
                    this._IsProcessed = value;
                    this.SendPropertyChanged("IsProcessed");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Surname", CanBeNull=false)]
        public string Surname
        {
            get
            {
                return this._Surname;
            }
            set
            {
                if ((this._Surname != value))
                {
                    this.SendPropertyChanging();
                    this._Surname = value;
                    this.SendPropertyChanged("Surname");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Checks for subscribers before raising the event, so an entity that is not attached to
        /// any context can still be changed without listeners.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// Unlike the changing event, this one carries the property's name, so a listener can see
        /// which column was written.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// One journal entry per bonus operation: the card, the order number, the amount, the local
    /// time, and flags saying whether it was a credit and whether it was a refund.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name = "")]
    public class ReportItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private string _Card;

        private int _id;

        private int _OrderNumber;

        private decimal _Sum;

        private System.DateTime _Time;
        
        private bool _IsCredit;

        private bool _IsRefund;

        public ReportItem()
        {
        }

        /// <summary>
        /// The key is generated by the database and has no public accessor; after SubmitChanges
        /// inserts the row, LINQ to SQL writes the generated value back into _id.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_id", IsPrimaryKey = true, IsDbGenerated = true)]
        int id
        {
            get
            {
                return this._id;
            }
            set
            {
                if ((this._id != value))
                {
                    this.SendPropertyChanging();
                    this._id = value;
                    this.SendPropertyChanged("id");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_OrderNumber")]
        public int OrderNumber
        {
            get
            {
                return this._OrderNumber;
            }
            set
            {
                if ((this._OrderNumber != value))
                {
                    this.SendPropertyChanging();
                    this._OrderNumber = value;
                    this.SendPropertyChanged("OrderNumber");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Sum")]
        public decimal Sum
        {
            get
            {
                return this._Sum;
            }
            set
            {
                if ((this._Sum != value))
                {
                    this.SendPropertyChanging();
                    this._Sum = value;
                    this.SendPropertyChanged("Sum");
                }
            }
        }

        /// <summary>
        /// Stored as given, with no time zone attached; callers decide whether it is local or
        /// universal time.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Time")]
        public System.DateTime Time
        {
            get
            {
                return this._Time;
            }
            set
            {
                if ((this._Time != value))
                {
                    this.SendPropertyChanging();
                    this._Time = value;
                    this.SendPropertyChanged("Time");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_IsCredit")]
        public bool IsCredit
        {
            get
            {
                return this._IsCredit;
            }
            set
            {
                if ((this._IsCredit != value))
                {
                    this.SendPropertyChanging();
                    this._IsCredit = value;
                    this.SendPropertyChanged("IsCredit");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_IsRefund")]
        public bool IsRefund
        {
            get
            {
                return this._IsRefund;
            }
            set
            {
                if ((this._IsRefund != value))
                {
                    this.SendPropertyChanging();
                    this._IsRefund = value;
                    this.SendPropertyChanged("IsRefund");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Card", CanBeNull = false)]
        public string Card
        {
            get
            {
                return this._Card;
            }
            set
            {
                if ((this._Card != value))
                {
                    this.SendPropertyChanging();
                    this._Card = value;
                    this.SendPropertyChanged("Card");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Item line belonging to a BatchOperation, with name, position, quantity and cost;
    /// TransactionId is the foreign key to the parent.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name = "")]
    public class BatchItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private int _id;

        private long _ConvertedCost;

        private string _Name;

        private ulong _Position;

        private float _Quantity;

        private System.Guid _TransactionId;

        /// <summary>
        /// Holds the parent reference; whether it was loaded or assigned is tracked apart from the
        /// key value in _TransactionId.
        /// </summary>
        private EntityRef<BatchOperation> _BatchOperation;

        public BatchItem()
        {
            // Starts empty and unassigned, so the first write to BatchOperation runs even when the
            // value written is null.
            this._BatchOperation = default(EntityRef<BatchOperation>);
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_id", IsPrimaryKey = true, IsDbGenerated = true)]
        int id
        {
            get
            {
                return this._id;
            }
            set
            {
                if ((this._id != value))
                {
                    this.SendPropertyChanging();
                    this._id = value;
                    this.SendPropertyChanged("id");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_ConvertedCost")]
        public long ConvertedCost
        {
            get
            {
                return this._ConvertedCost;
            }
            set
            {
                if ((this._ConvertedCost != value))
                {
                    this.SendPropertyChanging();
                    this._ConvertedCost = value;
                    this.SendPropertyChanged("ConvertedCost");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Name", CanBeNull = false)]
        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                if ((this._Name != value))
                {
                    this.SendPropertyChanging();
                    this._Name = value;
                    this.SendPropertyChanged("Name");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Position")]
        public ulong Position
        {
            get
            {
                return this._Position;
            }
            set
            {
                if ((this._Position != value))
                {
                    this.SendPropertyChanging();
                    this._Position = value;
                    this.SendPropertyChanged("Position");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Quantity")]
        public float Quantity
        {
            get
            {
                return this._Quantity;
            }
            set
            {
                if ((this._Quantity != value))
                {
                    this.SendPropertyChanging();
                    this._Quantity = value;
                    this.SendPropertyChanged("Quantity");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_TransactionId")]
        public System.Guid TransactionId
        {
            get
            {
                return this._TransactionId;
            }
            set
            {
                if ((this._TransactionId != value))
                {
                    // Once a parent entity is loaded or assigned, the key may only change through
                    // the BatchOperation property; otherwise the key and the referenced entity
                    // could point to different parents.
                    if (this._BatchOperation.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._TransactionId = value;
                    this.SendPropertyChanged("TransactionId");
                }
            }
        }

        /// <summary>
        /// IsForeignKey marks this side as the one holding the key: TransactionId here must equal
        /// TransactionId of the parent row.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name = "BatchOperation_BatchItem", Storage = "_BatchOperation", ThisKey = "TransactionId", 
            OtherKey = "TransactionId", IsForeignKey = true)]
        public BatchOperation BatchOperation
        {
            get
            {
                return this._BatchOperation.Entity;
            }
            set
            {
                BatchOperation previousValue = this._BatchOperation.Entity;
                // The second test lets the first assignment pass even when the value is null, as
                // in that case previousValue and value compare equal.
                if (((previousValue != value) 
                            || (this._BatchOperation.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    // The entity reference is cleared before Remove because Remove runs the
                    // parent's detach callback, which writes null back here; with the reference
                    // already null, that nested write changes nothing.
                    if ((previousValue != null))
                    {
                        this._BatchOperation.Entity = null;
                        previousValue.BatchItem.Remove(this);
                    }
                    // The new parent is stored before Add for the same reason: Add calls
                    // attach_BatchItem, which sets this property to the same parent again, and
                    // that nested call then returns without doing anything.
                    this._BatchOperation.Entity = value;
                    if ((value != null))
                    {
                        value.BatchItem.Add(this);
                        // The key is copied from the parent so that the column written on insert
                        // or update matches the association, for example an item moved to parent P
                        // takes P's TransactionId.
                        this._TransactionId = value.TransactionId;
                    }
                    else
                    {
                        // Without a parent, the key falls back to Guid.Empty rather than keeping
                        // the previous parent's id.
                        this._TransactionId = default(System.Guid);
                    }
                    this.SendPropertyChanged("BatchOperation");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Parent row of a batch: the transaction id, a reference to the originating transaction, the
    /// card and customer, the sum, a return flag, the order, and the set of BatchItem rows linked
    /// to it.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name="")]
    public class BatchOperation : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        
        private System.Guid _TransactionId;
        
        private string _OriginTranId;
        
        private decimal _Sum;
        
        private string _Card;
        
        private string _Name;
        
        private string _Surname;
        
        private bool _IsReturn;
        
        private System.Guid _OrderId;
        
        private EntitySet<BatchItem> _BatchItem;

        public BatchOperation()
        {
            // The callbacks keep both sides in step: adding an item to this set makes the item
            // point to this parent, and removing it clears the item's parent.
            this._BatchItem = new EntitySet<BatchItem>(new Action<BatchItem>(this.attach_BatchItem), new Action<BatchItem>(this.detach_BatchItem));
        }
        
        /// <summary>
        /// The primary key is also the value child items store in their TransactionId, so changing
        /// it on a saved parent leaves the existing items pointing at the old value.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TransactionId", IsPrimaryKey=true)]
        public System.Guid TransactionId
        {
            get
            {
                return this._TransactionId;
            }
            set
            {
                if ((this._TransactionId != value))
                {
                    this.SendPropertyChanging();
                    this._TransactionId = value;
                    this.SendPropertyChanged("TransactionId");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OriginTranId", CanBeNull=false)]
        public string OriginTranId
        {
            get
            {
                return this._OriginTranId;
            }
            set
            {
                if ((this._OriginTranId != value))
                {
                    this.SendPropertyChanging();
                    this._OriginTranId = value;
                    this.SendPropertyChanged("OriginTranId");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Sum")]
        public decimal Sum
        {
            get
            {
                return this._Sum;
            }
            set
            {
                if ((this._Sum != value))
                {
                    this.SendPropertyChanging();
                    this._Sum = value;
                    this.SendPropertyChanged("Sum");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Card", CanBeNull=false)]
        public string Card
        {
            get
            {
                return this._Card;
            }
            set
            {
                if ((this._Card != value))
                {
                    this.SendPropertyChanging();
                    this._Card = value;
                    this.SendPropertyChanged("Card");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Name", CanBeNull=false)]
        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                if ((this._Name != value))
                {
                    this.SendPropertyChanging();
                    this._Name = value;
                    this.SendPropertyChanged("Name");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Surname", CanBeNull=false)]
        public string Surname
        {
            get
            {
                return this._Surname;
            }
            set
            {
                if ((this._Surname != value))
                {
                    this.SendPropertyChanging();
                    this._Surname = value;
                    this.SendPropertyChanged("Surname");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsReturn")]
        public bool IsReturn
        {
            get
            {
                return this._IsReturn;
            }
            set
            {
                if ((this._IsReturn != value))
                {
                    this.SendPropertyChanging();
                    this._IsReturn = value;
                    this.SendPropertyChanged("IsReturn");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderId")]
        public System.Guid OrderId
        {
            get
            {
                return this._OrderId;
            }
            set
            {
                if ((this._OrderId != value))
                {
                    this.SendPropertyChanging();
                    this._OrderId = value;
                    this.SendPropertyChanged("OrderId");
                }
            }
        }
        
        /// <summary>
        /// Without IsForeignKey this is the "many" side; the items are found by matching their
        /// TransactionId with this row's TransactionId.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="BatchOperation_BatchItem", Storage="_BatchItem", ThisKey="TransactionId", 
            OtherKey="TransactionId")]
        public EntitySet<BatchItem> BatchItem
        {
            get
            {
                return this._BatchItem;
            }
            set
            {
                // Assign replaces the set's contents with the given items; each item added or
                // removed passes through the attach and detach callbacks.
                this._BatchItem.Assign(value);
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Called by the EntitySet when an item is added; setting the item's parent also copies
        /// this row's TransactionId into the item.
        /// </summary>
        private void attach_BatchItem(BatchItem entity)
        {
            this.SendPropertyChanging();
            entity.BatchOperation = this;
        }

        /// <summary>
        /// Called when an item leaves the set; clearing its parent also resets its key to
        /// Guid.Empty.
        /// </summary>
        private void detach_BatchItem(BatchItem entity)
        {
            this.SendPropertyChanging();
            entity.BatchOperation = null;
        }
    }
}
