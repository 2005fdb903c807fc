using System;
using System.Collections.Generic;
using System.Text;

namespace IQComm
{
    /// <summary>
    /// Описывает состояние Мастера.
    /// </summary>
    public class IQMstStatus
    {
     	public IQMstState state;                ///< Состояние мастера
    	public Boolean isPDOutInvalid;          ///< Является ли POD устройства корректными?
    	public Boolean isPDInInvalid;           ///< Является ли POD мастера корректными?
    	public Boolean isEvent;                 ///< Указывает, что есть непрочитанные события
    	public Boolean isODActive;              ///< Указывает, что сейчас выполняется OD транзакция
    	public Boolean isNewPDOutSet;           ///< Указывает, что устройство изменило данные для PDOut
    }

    /// <summary>
    /// Описывает состояние Устройства.
    /// </summary>
    public class IQDevStatus
    {
    	public IQDevState state;                ///< Состояние устройства
    	public Boolean isPDOutInvalid;          ///< Является ли POD устройства корректными?
    	public Boolean isPDInInvalid;           ///< Является ли POD мастера корректными?
    	public Boolean isEvent;                 ///< Указывает, что есть непрочитанные события
    	public Boolean isODReq;                 ///< Указывает, что сейчас выполняется OD транзакция
    	public Boolean isNewPDInSet;            ///< Указывает, что мастер изменил данные для PDIn
    }

    /// <summary>
    /// Описывает On-Request Data
    /// </summary>
    public class IQODRequest
    {
        /// <summary>
        /// Тип транзакции
        /// </summary>
        public IQODReqType Type = IQODReqType.Read;
        /// <summary>
        /// Индекс для транзакции
        /// </summary>
        public ushort Index = 0;
        /// <summary>
        /// Суб-индекс для транзакции
        /// </summary>
        public byte SubIndex = 0;
        /// <summary>
        /// Данные OD
        /// </summary>
        public List<byte> Data = new List<byte>();
        /// <summary>
        /// Код ошибки, @see OD_EC_CODES
        /// </summary>
        public ushort Error = 0;
    }

    /// <summary>
    /// Описывает структуру данных любого события. 
    /// Используется для события от Мастера, Устройства и для эмуляции события нового устройства. 
    /// Не путать с сигналом изменения состояния мастера или состояния устройства: IQPort.Status.IQMstStatus.isEvent или IQPort.Status.IQDevStatus.isEvent
    /// </summary>
    public class IOLEvent
    {
    	/// <summary>
    	/// Filled from the low three bits of the qualifier byte; only 1 to 4 are kept, anything
    	/// else becomes Unknown.
    	/// </summary>
    	public IOLEventInstance Instance;								///< Как описано в IOF 1.1, таблица B.14
    	public IOLEventSource Source;									///< Как описано в IOF 1.1, таблица B.14
    	public IOLEventType Type = IOLEventType.Notification;			///< Как описано в IOF 1.1, таблица B.14
    	public IOLEventMode Mode = IOLEventMode.SingleShot;				///< Как описано в IOF 1.1, таблица B.14
    	public ushort Code = 0;

        public override string ToString()
        {
            return this.Instance.ToString() + ", " + this.Source.ToString() + ", " + this.Type.ToString() + ", " + this.Mode.ToString() + ", Code " + String.Format("{0:X04}",this.Code);
        }

        public void parse(List<byte> _event)
        {
            // Expects at least three bytes: qualifier, then the code high byte, then the low byte;
            // a shorter list throws.
            Byte qual = _event[0];
            int instance = qual & 7;
            if (instance == 0 || instance > 4)
                this.Instance = IOLEventInstance.Unknown;
            else
                this.Instance = (IOLEventInstance)instance;
            // The masks leave the bits in place, so the Source, Type and Mode enum values must
            // equal the masked bit patterns (8, 48, 192) rather than small ordinals.
            this.Source = (IOLEventSource)(qual & 8);
            this.Type = (IOLEventType)(qual & 48);
            this.Mode = (IOLEventMode)(qual & 192);
            // Big-endian: bytes 0x12, 0x34 give Code 0x1234.
            this.Code = (ushort)(_event[1] * 256 + _event[2]);
        }

        public List<byte> pack()
        {
            // Indexes 1 then 0 of GetBytes emit the code high byte first on a little-endian
            // machine, mirroring parse; the qualifier is an OR of the fields, so each must occupy
            // its own bits.
            return new List<byte>{
                (Byte)((Byte)this.Instance | (Byte)this.Source | (Byte)this.Type | (Byte)this.Mode),
                BitConverter.GetBytes(this.Code)[1],
                BitConverter.GetBytes(this.Code)[0]
            };
        }
    }

    /// <summary>
    /// Класс, содержащий настройки коммуникации USB-IO-Link тулкита
    /// </summary>
    [Serializable]
    public class IQCommSettings : ICloneable
    {
    	/// <summary>
    	/// Total wait per send is roughly SendRetry times CommTimeoutMS, 3 × 500 = 1500 ms by
    	/// default.
    	/// </summary>
    	public int SendRetry = 3;                                       ///< Количество повторных попыток отправки сообщения по USB (без ожидания ответа), умножает CommTimeout
    	/// <summary>
    	/// With no initializer this defaults to 0.
    	/// </summary>
    	public int ConnectSendRetry;									///< Количество повторных попыток отправки сообщения по USB для соединения, умножает ConnectCommTimeout
    	public int CommTimeoutMS = 500;                                 ///< Таймаут в мс ожидания ответа по USB
    	public int ConnectCommTimeoutMS = 200;                          ///< Таймаут в мс ожидания подключения устройства по USB
    	public int StatusTimerTickMS = 50;                             ///< Время между опросами состояния IQ-стэка в мс
        public int RequestTimeoutMS = 10000;                            ///< Таймаут в мс ожидания выполнения транзакции

        public object Clone()
        {
            // A shallow copy is enough because every field is an int.
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Comport timeouts: a frame whose next byte does not come within the interbyte timeout is dropped
    /// </summary>
    [Serializable]
    public class IQComportSettings : ICloneable
    {
        public int InterbyteTimeoutMS = 50;                             ///< Interbyte timeout in ms after connecting
        public int ConnectInterbyteTimeoutMS = 100;                     ///< Interbyte timeout in ms while connecting

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
