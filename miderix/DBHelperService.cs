/*
 * Defines the shared-database contract used over WCF, a client that forwards each call through its
 * channel, and a service that forwards each call to the local DBHelper. The overloads of AddItem
 * and DeleteItem get distinct operation names so that each one is a separate operation in the
 * contract. The service-side interface repeats the same Name and Namespace, so client and service
 * agree on the contract identity.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using DBModel;
using Serialize.Linq.Nodes;
using TQVaultData;

namespace miderix
{
    /// <summary>
    /// Контракт общей БД (SharedDB): одно имя и пространство имён для службы и клиента
    /// </summary>
    [ServiceContract(Name = "IDBHelperService", Namespace = "http://miderix/NTQV2DB")]
    public interface IDBHelperService
    {
        [OperationContract]
        void HeartBeat();
        /// <summary>
        /// The explicit names separate the overloads on the wire: the two AddItem methods go out as
        /// AddItem and AddSuit, and the DeleteItem pair as DeleteItem and DeleteSuit.
        /// </summary>
        [OperationContract(Name = "AddItem")]
        void AddItem(TItem item);
        [OperationContract(Name = "AddSuit")]
        void AddItem(TSuit suit);
        [OperationContract(Name = "DeleteItem")]
        void DeleteItem(TItem item);
        [OperationContract(Name = "DeleteSuit")]
        void DeleteItem(TSuit suit);
        [OperationContract]
        int ItemsCount();
        /// <summary>
        /// The wrapped body style lets the web binding carry more than one parameter in a single
        /// request body. The count filter travels as a serialized expression node.
        /// </summary>
        [OperationContract, WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        int ItemsCountExWcf(bool group, ExpressionNode expression);
        [OperationContract, WebInvoke(BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<TItem> FilterItems(string itemName, Dictionary<string, string> filterBonuses, List<string> filterBonusesMinus,
            NTQVIRequirements reqs, string setName, string types, string rarities);
    }

    /// <summary>
    /// Each method calls the same operation on the channel and returns its result unchanged. The
    /// binding and endpoint address come from the constructor's caller.
    /// </summary>
    public class DBHelperServiceClient : ClientBase<IDBHelperService>, IDBHelperService
    {
        public DBHelperServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        public void HeartBeat() { Channel.HeartBeat(); }
        public void AddItem(TItem item) { Channel.AddItem(item); }
        public void AddItem(TSuit suit) { Channel.AddItem(suit); }
        public void DeleteItem(TItem item) { Channel.DeleteItem(item); }
        public void DeleteItem(TSuit suit) { Channel.DeleteItem(suit); }
        public int ItemsCount() { return Channel.ItemsCount(); }
        public int ItemsCountExWcf(bool group, ExpressionNode expression) { return Channel.ItemsCountExWcf(group, expression); }
        public List<TItem> FilterItems(string itemName, Dictionary<string, string> filterBonuses, List<string> filterBonusesMinus,
            NTQVIRequirements reqs, string setName, string types, string rarities)
        {
            return Channel.FilterItems(itemName, filterBonuses, filterBonusesMinus, reqs, setName, types, rarities);
        }
    }
}

namespace DBHService
{
    /// <summary>
    /// Declared in a second namespace with the same contract name and namespace, so the service
    /// exposes a contract identical to the one the client uses.
    /// </summary>
    [ServiceContract(Name = "IDBHelperService", Namespace = "http://miderix/NTQV2DB")]
    public interface IDBHelperService : miderix.IDBHelperService { }

    /// <summary>
    /// Служба общей БД: передаёт вызовы удалённых клиентов в DBHelper этой машины
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class DBHelperService : IDBHelperService
    {
        /// <summary>
        /// With InstanceContextMode.Single, one service object, and so this one helper, serves
        /// every client.
        /// </summary>
        private miderix.DBHelper _helper;
        public DBHelperService(miderix.DBHelper helper, miderix.MainWindow window)
        {
            _helper = helper;
        }
        /// <summary>
        /// Does nothing; a call that completes tells the client the service is reachable.
        /// </summary>
        public void HeartBeat() { }
        public void AddItem(TItem item) { _helper.AddItem(item); }
        public void AddItem(TSuit suit) { _helper.AddItem(suit); }
        public void DeleteItem(TItem item) { _helper.DeleteItem(item); }
        public void DeleteItem(TSuit suit) { _helper.DeleteItem(suit); }
        public int ItemsCount() { return _helper.ItemsCount(); }
        public int ItemsCountExWcf(bool group, ExpressionNode expression) { return _helper.ItemsCountExWcf(group, expression); }
        public List<TItem> FilterItems(string itemName, Dictionary<string, string> filterBonuses, List<string> filterBonusesMinus,
            NTQVIRequirements reqs, string setName, string types, string rarities)
        {
            // Passes 0 for the extra argument that the local FilterItems takes between the
            // excluded bonuses and the requirements.
            return _helper.FilterItems(itemName, filterBonuses, filterBonusesMinus, 0, reqs, setName, types, rarities);
        }
    }
}
