/*
 * Wraps a single CGDCFile so that a bound view is notified through PropertyChanged whenever a
 * different file is assigned.
 */
namespace miderix
{
    public class BUILDERGDC:System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Событие, возникающее, при изменении данных.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private TQVaultData.CGDCFile _file = null;
        

        public  BUILDERGDC() 
        {
            
        }



        /// <summary>
        /// The setter raises PropertyChanged with the name "File" on every assignment, even when
        /// the same instance or null is assigned again.
        /// </summary>
        public TQVaultData.CGDCFile File
        {
            get
            {
                return _file;
            }
            set
            {
                _file = value;
                OnPropertyChanged("File");
            }
        }

        /// <summary>
        /// Вызов события изменения данных.
        /// </summary>
        /// <param name="name">Поле, данные которого изменяются.</param>
        protected void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot turn the invocation into a null call.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

    }

}
