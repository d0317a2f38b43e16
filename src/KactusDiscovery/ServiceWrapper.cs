using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the sessionful net.tcp channel to the application server at servidor:puerto; the
    /// contract's name ends the address.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private T channel;

        public ServiceWrapper(string servidor, string puerto)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            // Record sets can be large.
            binding.MaxReceivedMessageSize = int.MaxValue;
            ChannelFactory<T> factory = new ChannelFactory<T>(binding, new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name));
            KnownTypesBehavior.Aplicar(factory.Endpoint.Contract);
            channel = factory.CreateChannel();
        }

        public T Channel
        {
            get { return channel; }
        }
    }

    /// <summary>
    /// Hands each operation's known types (ServiceKnownType) to its serializer, which Mono's
    /// formatter does not do by itself; without it no object[] crosses inside an object value.
    /// </summary>
    public class KnownTypesBehavior : DataContractSerializerOperationBehavior
    {
        private OperationDescription operacion;

        public KnownTypesBehavior(OperationDescription operation) : base(operation)
        {
            operacion = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, operacion.KnownTypes);
        }

        /// <summary>
        /// Puts the behaviour on every operation of the contract, in place of the default one.
        /// </summary>
        public static void Aplicar(ContractDescription contrato)
        {
            foreach (OperationDescription operation in contrato.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesBehavior(operation));
            }
        }
    }
}
