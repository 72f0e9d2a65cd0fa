using System;
using System.Runtime.InteropServices;
using KactusDiscovery;
using System.ServiceModel;

namespace AppServerBridge
{
       [ComVisible(true)]
       [Guid("474A0C5E-BDE4-4A01-AB6F-2DC873F8E761")]
       public interface IKNmOPSIF
        {

            //Metodo que llama al metodo Interno que realiza la llamada al Servidor que se especifico en el APPServer,
            //metedo necesario para la parte de las delphis
            void Set_Appserver(string pStServidor, string pStPuerto);
            //Realiza la autentificacion del usuario dentro de la aplicacio
            //metodo necesario para la parte de las delphis
            int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
            //Manda un parametro generico
            int Generic(object pDataIN, out object pDataOUT);

            System.DateTime BuscarFechaServidor();
            void ActualizarSalidas(string pStCodProg);
            void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
            int GenerarRMT(object pDataIN);
            void AsignaEmpresa(object pDataIN);
            int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);


        }

       [ComVisible(true)]
       [ClassInterface(ClassInterfaceType.AutoDual)]
       [Guid("F47FDCC2-1DC8-46E4-A239-264DCBDB90A6")]
       [ProgId("KNmOPSIFBD.KNmOPSIF")]
       public class KNmOPSIF : IKNmOPSIF, Midas.IAppServer, IDisposable
    {



        //VARIABLES PARA MANEJAR EL MENSAJE DE LOS TIMEOUT
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        //Cuando se pierde la respuesta de una llamada que modifica datos (el servidor pudo haberla aplicado)
        private string MessageSinRespuesta = "Se perdio la respuesta del servidor, verifique si los cambios se aplicaron antes de repetirlos";

        //Inicializa el constructor para las libreria .dll del lado de la delphi
        public KNmOPSIF()
            {
            } //Fin constructor

      
        /*********************************************//**
        *  Método de uso interno que inicializa los servidores
        *  Necesario para poder realizar la reconexion con el WCF
        *  cuando se quedo sin conexion.
        *************************************************/
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            int reply = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (reply == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        // Variables de conexion
        AppServerBridge.ServiceReference.IAppServerWcfContract com;
        object g_data_in = null;
        object g_data_out = null;
        string g_Txterror;
        string g_servidor;
        string g_puerto;

    #region ".NET"
        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            com = new ServiceWrapper<AppServerBridge.ServiceReference.IAppServerWcfContract>(pStServidor, pStPuerto).Channel;
        }
    #endregion

    #region "COM"
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object reply = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (reply == null) { return System.DBNull.Value; }
                return reply;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                //Se reconecta, pero el delta no se manda otra vez: pudo haberse aplicado
                InicializaServer();
                throw new COMException(e.GetType().FullName + MessageSinRespuesta);
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                throw new COMException(e.GetType().FullName + MessageSinRespuesta);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

    public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if(CommandText == null)
            CommandText = "";
            if(Params is System.DBNull)
            Params = "";

            object[] H_PARAMS;
            if(Params is object[])
                    { H_PARAMS = (object[])Params; }
            else 
                { H_PARAMS = new object[1]{Params}; }


            try
            {
                object reply = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref H_PARAMS, ref OwnerData);
                Params = "";
                return reply;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object reply = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref H_PARAMS, ref OwnerData);
                Params = "";
                return reply;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object reply = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref H_PARAMS, ref OwnerData);
                Params = "";
                return reply;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

    public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] H_DATA;
            if(!(Data is System.DBNull))
                H_DATA = Data as object[] ?? new object[1]{Data};
            else
                H_DATA = new object[1]{""};


            try
            {
                return com.AS_DataRequest(ProviderName, H_DATA);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, H_DATA);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                 com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        //Sirve para el login con la BD   pData_OUT    p_txtError
    public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;

                object[] H_DATA_IN = (object[])p_data_in;


                object[] H_DATA_OUT;
                int reply = com.ProgramLogin(H_DATA_IN, out H_DATA_OUT, out p_txtError);

                p_data_out = H_DATA_OUT;
                
                return reply;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch ( Exception e )
            {
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] H_DATA_IN;
            if (pDataIN is System.DBNull)
                H_DATA_IN = new object[1] { "" };
            else
                H_DATA_IN = pDataIN as object[] ?? new object[1] { pDataIN };

            try
            {
                object[] H_DATA_OUT;
                int reply = com.Generic(H_DATA_IN, out H_DATA_OUT);
                pDataOUT = H_DATA_OUT;
                return reply;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch ( TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch ( TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] H_DATA_IN = (object[])pArrPrograma;
                object[] H_DATA_OUT;
                com.BuscarPathProgramaArreglo(H_DATA_IN, pStParams, pStTipUsua, pStCodUsua, out H_DATA_OUT);
                pDataOUT = H_DATA_OUT;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] H_DATA_IN = (object[])pDataIN;
                return com.GenerarRMT(H_DATA_IN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] H_DATA_IN = (object[])pDataIN;
                com.AsignaEmpresa(H_DATA_IN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] H_DATA_IN = (object[])pDataIN;
                object[] H_DATA_OUT;
                int reply = com.EjecutarSQL(H_DATA_IN, out H_DATA_OUT, out pStError);
                pDataOUT = H_DATA_OUT;
                return reply;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch ( System.ServiceModel.CommunicationException e)
            {
                //Se reconecta, pero la sentencia no se ejecuta otra vez: pudo haberse ejecutado
                InicializaServer();
                throw new COMException(e.GetType().FullName + "  " + MessageSinRespuesta);
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                throw new COMException(e.GetType().FullName + "  " + MessageSinRespuesta);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
    #endregion
    #region MakeOverAppServer
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }



        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
    #endregion
    }
}

namespace AppServerBridge.ServiceReference
{
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
        [System.ServiceModel.ServiceContractAttribute(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmOPSIFWCF", SessionMode = System.ServiceModel.SessionMode.Required)]
        public interface IAppServerWcfContract
        {
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmOPSIFWCF/AS_ApplyUpdatesResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmOPSIFWCF/AS_GetRecordsResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmOPSIFWCF/AS_DataRequestResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            object AS_DataRequest(string ProviderName, object[] Data);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmOPSIFWCF/AS_GetProviderNamesResponse")]
            object AS_GetProviderNames();
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmOPSIFWCF/AS_GetParamsResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            object AS_GetParams(string ProviderName, ref object OwnerData);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmOPSIFWCF/AS_RowRequestResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AS_Execute", ReplyAction = "http://kactus/IKNmOPSIFWCF/AS_ExecuteResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmOPSIFWCF/ProgramLoginResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/Generic", ReplyAction = "http://kactus/IKNmOPSIFWCF/GenericResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            int Generic(object[] pDataIN, out object[] pDataOUT);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmOPSIFWCF/BuscarFechaServidorResponse")]
            System.DateTime BuscarFechaServidor();
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmOPSIFWCF/ActualizarSalidasResponse")]
            void ActualizarSalidas(string pStCodProg);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmOPSIFWCF/BuscarPathProgramaArregloResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmOPSIFWCF/GenerarRMTResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            int GenerarRMT(object[] pDataIN);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmOPSIFWCF/AsignaEmpresaResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            void AsignaEmpresa(object[] pDataIN);
            [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmOPSIFWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmOPSIFWCF/EjecutarSQLResponse")]
            [System.ServiceModel.ServiceKnownType(typeof(object[]))]
            int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
        }
}
