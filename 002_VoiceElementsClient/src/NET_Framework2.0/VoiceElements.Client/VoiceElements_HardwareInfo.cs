using System;
using System.Collections.Generic;
using System.Xml;

#if NET_Framework  || BUILDING_USING_MONODEVELOP
#else
using System.Management;
#endif

namespace NordaTro
{
    /*
    http://msdn.microsoft.com/en-us/library/aa394373%28v=vs.85%29.aspx
    The Win32_BaseBoard class represents a baseboard (also known as a 
    motherboard or system board). 

    To enumerate the software properties of the system on which a provider is running, use 
    Win32_ComputerSystem. Win32_ComputerSystem is the parent class of Win32_BaseBoard.
        __GENUS          : INTEGER = 1
        __CLASS          : STRING = "Win32_BaseBoard"
        __SUPERCLASS     : STRING = "CIM_Card"
        __DYNASTY        : STRING = "CIM_ManagedSystemElement"
        __RELPATH        : STRING ="Win32_BaseBoard.Tag=\"Base Board\""
        __CLASSORIGIN    : STRING ="CIM_ManagedSystemElement"
        __PROPERTY_COUNT : INTEGER = 13
        __DERIVATION     : STRING[] = {"CIM_Card","CIM_PhysicalComponent","CIM_PhysicalPackage","CIM_PhysicalElement","CIM_ManagedSystemElement"}
        __SERVICE_NAME   : STRING = "CIMWin32"
    */
    class Win32_BaseBoard
    {
        public List<Win32_BaseBoardChild> Win32BaseBoards
        {
            get { return m_Win32BaseBoards; }
            set { m_Win32BaseBoards = value; }
        }
        private List<Win32_BaseBoardChild> m_Win32BaseBoards = new List<Win32_BaseBoardChild>();

        public Win32_BaseBoard(XmlReader xr)
        {
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.EndElement:
                        if (xr.Name != "Win32_BaseBoard")
                            throw (new Exception("Bad XML - Expected " + "Win32_BaseBoard" + " EndElement"));
                        return;
                    case XmlNodeType.Element:
                        Win32_BaseBoardChild bb;
                        if (xr.Name.StartsWith("BaseBoard"))
                        {
                            bb = new Win32_BaseBoardChild(xr);
                            m_Win32BaseBoards.Add(bb);
                        }
                        else
                            throw (new Exception("Bad XML - Expected " + "BaseBoardx" + " Element"));
                        break;
                    case XmlNodeType.Whitespace:
                        break;
                    default:
                        throw (new Exception("Bad XML in Win32_BaseBoard - Unexpected NodeType: " + xr.Name + " (" + xr.NodeType + ")"));
                }
            }
        }
    }

    class Win32_BaseBoardChild
    {
        private string m_BoardNumber;
        private string m_Caption;
        private string m_Description;
        private string m_Manufacturer;
        private string m_Model;
        private string m_Name;
        private string m_OtherIdentifyingInfo;
        private string m_PartNumber;
        private string m_Product;
        private string m_SerialNumber;
        private string m_SKU;
        private string m_Tag;
        private string m_Version;


        public string BoardNumber
        {
            get { return m_BoardNumber; }
            set { m_BoardNumber = value; }
        }

        public string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; }
        }

        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        public string Manufacturer
        {
            get { return m_Manufacturer; }
            set { m_Manufacturer = value; }
        }

        public string Model
        {
            get { return m_Model; }
            set { m_Model = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string OtherIdentifyingInfo
        {
            get { return m_OtherIdentifyingInfo; }
            set { m_OtherIdentifyingInfo = value; }
        }

        public string PartNumber
        {
            get { return m_PartNumber; }
            set { m_PartNumber = value; }
        }

        public string Product
        {
            get { return m_Product; }
            set { m_Product = value; }
        }

        public string SerialNumber
        {
            get { return m_SerialNumber; }
            set { m_SerialNumber = value; }
        }

        public string SKU
        {
            get { return m_SKU; }
            set { m_SKU = value; }
        }

        public string Tag
        {
            get { return m_Tag; }
            set { m_Tag = value; }
        }

        public string Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }



        public Win32_BaseBoardChild(XmlReader xr)
        {
            m_BoardNumber = xr.Name.Substring(9);
            m_Caption = xr.GetAttribute("Caption");
            m_Description = xr.GetAttribute("Description");
            m_Manufacturer = xr.GetAttribute("Manufacturer");
            m_Model = xr.GetAttribute("Model");
            m_Name = xr.GetAttribute("Name");
            m_OtherIdentifyingInfo = xr.GetAttribute("OtherIdentifyingInfo");
            m_PartNumber = xr.GetAttribute("PartNumber");
            m_Product = xr.GetAttribute("Product");
            m_SerialNumber = xr.GetAttribute("SerialNumber");
            m_SKU = xr.GetAttribute("SKU");
            m_Tag = xr.GetAttribute("Tag");
            m_Version = xr.GetAttribute("Version");   
        }

    }

    /*
    http://msdn.microsoft.com/en-us/library/aa394132%28v=vs.85%29.aspx
    Win32_DiskDrive represents a physical disk drive as seen by a computer 
    running the Win32 operating system. Any interface to a Win32-based disk 
    drive must be derived from Win32_DiskDrive.
        __GENUS          : INTEGER = 1
        __CLASS          : STRING = "Win32_DiskDrive"
        __SUPERCLASS     : STRING = "CIM_DiskDrive"
        __DYNASTY        : STRING = "CIM_ManagedSystemElement"
        __RELPATH        : STRING ="Win32_DiskDrive.DeviceID=\"\\\\\\\\.\\\\PHYSICALDRIVE0\""
        __CLASSORIGIN    : STRING ="CIM_LogicalDevice"
        __PROPERTY_COUNT : INTEGER = 42
        __DERIVATION     : STRING[] = {"CIM_DiskDrive","CIM_MediaAccessDevice","CIM_LogicalDevice","CIM_LogicalElement","CIM_ManagedSystemElement"}
        __SERVICE_NAME   : STRING = "CIMWin32"
    */
    class Win32_DiskDrive
    {
        public List<Win32_DiskDriveChild> Win32DiskDrives
        {
            get { return m_Win32DiskDrives; }
            set { m_Win32DiskDrives = value; }
        }
        private List<Win32_DiskDriveChild> m_Win32DiskDrives = new List<Win32_DiskDriveChild>();

        public Win32_DiskDrive(XmlReader xr)
        {
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.EndElement:
                        if (xr.Name != "Win32_DiskDrive")
                            throw (new Exception("Bad XML - Expected " + "Win32_DiskDrive" + " EndElement"));
                        return;
                    case XmlNodeType.Element:
                        Win32_DiskDriveChild enc;
                        if (xr.Name.StartsWith("DiskDrive"))
                        {
                            enc = new Win32_DiskDriveChild(xr);
                            m_Win32DiskDrives.Add(enc);
                        }
                        else
                            throw (new Exception("Bad XML - Expected " + "DiskDrivex" + " Element"));
                        break;
                    case XmlNodeType.Whitespace:
                        break;
                    default:
                        throw (new Exception("Bad XML in Win32_DiskDrive - Unexpected NodeType: " + xr.Name + " (" + xr.NodeType + ")"));
                }
            }
        }
    }
    class Win32_DiskDriveChild
    {
        private string m_DiskDriveNumber;
        private string m_BytesPerSector;
        private string m_Caption;
        private string m_Description;
        private string m_DeviceID;
        private string m_FirmwareRevision;
        private string m_Index;
        private string m_InterfaceType;
        private string m_Manufacturer;
        private string m_MediaType;
        private string m_Model;
        private string m_Name;
        private string m_Partitions;
        private string m_PNPDeviceID;
        private string m_SCSIBus;
        private string m_SCSILogicalUnit;
        private string m_SCSIPort;
        private string m_SCSITargetId;
        private string m_SectorsPerTrack;
        private string m_SerialNumber;
        private string m_Signature;
        private string m_Size;
        private string m_TotalCylinders;
        private string m_TotalHeads;
        private string m_TotalSectors;
        private string m_TotalTracks;
        private string m_TracksPerCylinder;

        public string DiskDriveNumber
        {
            get { return m_DiskDriveNumber; }
            set { m_DiskDriveNumber = value; }
        }

        public string BytesPerSector
        {
            get { return m_BytesPerSector; }
            set { m_BytesPerSector = value; }
        }

        public string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; }
        }

        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        public string DeviceID
        {
            get { return m_DeviceID; }
            set { m_DeviceID = value; }
        }

        public string FirmwareRevision
        {
            get { return m_FirmwareRevision; }
            set { m_FirmwareRevision = value; }
        }

        public string Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        public string InterfaceType
        {
            get { return m_InterfaceType; }
            set { m_InterfaceType = value; }
        }


        public string Manufacturer
        {
            get { return m_Manufacturer; }
            set { m_Manufacturer = value; }
        }
        public string MediaType
        {
            get { return m_MediaType; }
            set { m_MediaType = value; }
        }

        public string Model
        {
            get { return m_Model; }
            set { m_Model = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string Partitions
        {
            get { return m_Partitions; }
            set { m_Partitions = value; }
        }

        public string PNPDeviceID
        {
            get { return m_PNPDeviceID; }
            set { m_PNPDeviceID = value; }
        }


        public string SCSIBus
        {
            get { return m_SCSIBus; }
            set { m_SCSIBus = value; }
        }

        public string SCSILogicalUnit
        {
            get { return m_SCSILogicalUnit; }
            set { m_SCSILogicalUnit = value; }
        }

        public string SCSIPort
        {
            get { return m_SCSIPort; }
            set { m_SCSIPort = value; }
        }

        public string SCSITargetId
        {
            get { return m_SCSITargetId; }
            set { m_SCSITargetId = value; }
        }

        public string SectorsPerTrack
        {
            get { return m_SectorsPerTrack; }
            set { m_SectorsPerTrack = value; }
        }

        public string SerialNumber
        {
            get { return m_SerialNumber; }
            set { m_SerialNumber = value; }
        }

        public string Signature
        {
            get { return m_Signature; }
            set { m_Signature = value; }
        }

        public string Size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        public string TotalCylinders
        {
            get { return m_TotalCylinders; }
            set { m_TotalCylinders = value; }
        }

        public string TotalHeads
        {
            get { return m_TotalHeads; }
            set { m_TotalHeads = value; }
        }

        public string TotalSectors
        {
            get { return m_TotalSectors; }
            set { m_TotalSectors = value; }
        }

        public string TotalTracks
        {
            get { return m_TotalTracks; }
            set { m_TotalTracks = value; }
        }
        public string TracksPerCylinder
        {
            get { return m_TracksPerCylinder; }
            set { m_TracksPerCylinder = value; }
        }
        public Win32_DiskDriveChild(XmlReader xr)
        {
            m_DiskDriveNumber = xr.Name.Substring(9);
            m_BytesPerSector = xr.GetAttribute("BytesPerSector");
            m_Caption = xr.GetAttribute("Caption");
            m_Description = xr.GetAttribute("Description");
            m_DeviceID = xr.GetAttribute("DeviceID");
            m_FirmwareRevision = xr.GetAttribute("FirmwareRevision");
            m_Index = xr.GetAttribute("Index");
            m_InterfaceType = xr.GetAttribute("InterfaceType");
            m_Manufacturer = xr.GetAttribute("Manufacturer");
            m_MediaType = xr.GetAttribute("MediaType");
            m_Model = xr.GetAttribute("Model");
            m_Name = xr.GetAttribute("Name");
            m_Partitions = xr.GetAttribute("Partitions");
            m_PNPDeviceID = xr.GetAttribute("PNPDeviceID");
            m_SCSIBus = xr.GetAttribute("SCSIBus");
            m_SCSILogicalUnit = xr.GetAttribute("SCSILogicalUnit");
            m_SCSIPort = xr.GetAttribute("SCSIPort");
            m_SCSITargetId = xr.GetAttribute("SCSITargetId");
            m_SectorsPerTrack = xr.GetAttribute("SectorsPerTrack");
            m_SerialNumber = xr.GetAttribute("SerialNumber");
            m_Signature = xr.GetAttribute("Signature");
            m_Size = xr.GetAttribute("Size");
            m_TotalCylinders = xr.GetAttribute("TotalCylinders");
            m_TotalHeads = xr.GetAttribute("TotalHeads");
            m_TotalSectors = xr.GetAttribute("TotalSectors");
            m_TotalTracks = xr.GetAttribute("TotalTracks");
            m_TracksPerCylinder = xr.GetAttribute("TracksPerCylinder");
        }
    }

    /*
    The Win32_NetworkAdapter class represents the base hardware that supports network services. Although this system may be physical or virtual, it must support sending and receiving data. A virtual network adapter might not have additional logic or memory to support data transfer operations that are associated with a physical network adapter.
        __GENUS          : INTEGER = 1
        __CLASS          : STRING = "Win32_NetworkAdapter"
        __SUPERCLASS     : STRING = "CIM_NetworkAdapter"
        __DYNASTY        : STRING = "CIM_ManagedSystemElement"
        __RELPATH        : STRING ="Win32_NetworkAdapter.DeviceID=\"1000\""
        __CLASSORIGIN    : STRING ="CIM_LogicalElement"
        __PROPERTY_COUNT : INTEGER = 21
        __DERIVATION     : STRING[] = {"CIM_NetworkAdapter","CIM_LogicalDevice","CIM_LogicalElement","CIM_ManagedSystemElement"}
        __SERVICE_NAME   : STRING = "CIMWin32"
    */
    class Win32_NetworkAdapter
    {
        public List<Win32_NetworkAdapterChild> Win32NetworkAdapters
        {
            get { return m_Win32NetworkAdapters; }
            set { m_Win32NetworkAdapters = value; }
        }
        private List<Win32_NetworkAdapterChild> m_Win32NetworkAdapters = new List<Win32_NetworkAdapterChild>();

        public Win32_NetworkAdapter(XmlReader xr)
        {
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.EndElement:
                        if (xr.Name != "Win32_NetworkAdapter")
                            throw (new Exception("Bad XML - Expected " + "Win32_NetworkAdapter" + " EndElement"));
                        return;
                    case XmlNodeType.Element:
                        Win32_NetworkAdapterChild na;
                        if (xr.Name.StartsWith("NetworkAdapter"))
                        {
                            na = new Win32_NetworkAdapterChild(xr);
                            m_Win32NetworkAdapters.Add(na);
                        }
                        else
                            throw (new Exception("Bad XML - Expected " + "NetworkAdapterx" + " Element"));
                        break;
                    case XmlNodeType.Whitespace:
                        break;
                    default:
                        throw (new Exception("Bad XML in Win32_NetworkAdapter - Unexpected NodeType: " + xr.Name + " (" + xr.NodeType + ")"));
                }
            }
        }
    }

    class Win32_NetworkAdapterChild
    {
        private string m_NetworkAdapterNumber;
        private string m_AdapterType;
        private string m_AdapterTypeId;
        private string m_Caption;
        private string m_Description;
        private string m_DeviceID;
        private string m_GUID;
        private string m_Installed;
        private string m_MACAddress;
        private string m_Manufacturer;
        private string m_Name;
        private string m_PhysicalAdapter;
        private string m_PNPDeviceID;
        private string m_ProductName;

        public string NetworkAdapterNumber
        {
            get { return m_NetworkAdapterNumber; }
            set { m_NetworkAdapterNumber = value; }
        }
        public string AdapterType
        {
            get { return m_AdapterType; }
            set { m_AdapterType = value; }
        }

        public string AdapterTypeId
        {
            get { return m_AdapterTypeId; }
            set { m_AdapterTypeId = value; }
        }

        public string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; }
        }


        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }
        public string DeviceID
        {
            get { return m_DeviceID; }
            set { m_DeviceID = value; }
        }
        public string GUID
        {
            get { return m_GUID; }
            set { m_GUID = value; }
        }

        public string Installed
        {
            get { return m_Installed; }
            set { m_Installed = value; }
        }

        public string MACAddress
        {
            get { return m_MACAddress; }
            set { m_MACAddress = value; }
        }

        public string Manufacturer
        {
            get { return m_Manufacturer; }
            set { m_Manufacturer = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string PhysicalAdapter
        {
            get { return m_PhysicalAdapter; }
            set { m_PhysicalAdapter = value; }
        }

        public string PNPDeviceID
        {
            get { return m_PNPDeviceID; }
            set { m_PNPDeviceID = value; }
        }

        public string ProductName
        {
            get { return m_ProductName; }
            set { m_ProductName = value; }
        }

        public Win32_NetworkAdapterChild(XmlReader xr)
        {
            m_NetworkAdapterNumber = xr.Name.Substring(14);
            m_AdapterType = xr.GetAttribute("AdapterType");
            m_AdapterTypeId = xr.GetAttribute("AdapterTypeId");
            m_Caption = xr.GetAttribute("Caption");
            m_Description = xr.GetAttribute("Description");
            m_DeviceID = xr.GetAttribute("DeviceID");
            m_GUID = xr.GetAttribute("GUID");
            m_Installed = xr.GetAttribute("Installed");
            m_MACAddress = xr.GetAttribute("MACAddress");
            m_Manufacturer = xr.GetAttribute("Manufacturer");
            m_Name = xr.GetAttribute("Name");
            m_PhysicalAdapter = xr.GetAttribute("PhysicalAdapter");
            m_PNPDeviceID = xr.GetAttribute("PNPDeviceID");
            m_ProductName = xr.GetAttribute("ProductName");
        }
    }

    class Win32_ProcessorChild
    {
        private string m_ProcessorNumber;
        private string m_AddressWidth;
        private string m_Architecture;
        private string m_Caption;
        private string m_DataWidth;
        private string m_Description;
        private string m_DeviceID;
        private string m_Family;
        private string m_L2CacheSize;
        private string m_L2CacheSpeed;
        private string m_L3CacheSize;
        private string m_L3CacheSpeed;
        private string m_Level;
        private string m_Manufacturer;
        private string m_MaxClockSpeed;
        private string m_Name;
        private string m_NumberOfCores;
        private string m_NumberOfLogicalProcessors;
        private string m_ProcessorId;
        private string m_ProcessorType;
        private string m_Revision;
        private string m_Role;
        private string m_SocketDesignation;
        private string m_Stepping;
        private string m_UniqueId;
        private string m_Version;

        public string ProcessorNumber
        {
            get { return m_ProcessorNumber; }
            set { m_ProcessorNumber = value; }
        }
        public string AddressWidth
        {
            get { return m_AddressWidth; }
            set { m_AddressWidth = value; }
        }
        public string Architecture
        {
            get { return m_Architecture; }
            set { m_Architecture = value; }
        }
        public string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; }
        }
        public string DataWidth
        {
            get { return m_DataWidth; }
            set { m_DataWidth = value; }
        }
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }
        public string DeviceID
        {
            get { return m_DeviceID; }
            set { m_DeviceID = value; }
        }
        public string Family
        {
            get { return m_Family; }
            set { m_Family = value; }
        }
        public string L2CacheSize
        {
            get { return m_L2CacheSize; }
            set { m_L2CacheSize = value; }
        }
        public string L2CacheSpeed
        {
            get { return m_L2CacheSpeed; }
            set { m_L2CacheSpeed = value; }
        }
        public string L3CacheSize
        {
            get { return m_L3CacheSize; }
            set { m_L3CacheSize = value; }
        }
        public string L3CacheSpeed
        {
            get { return m_L3CacheSpeed; }
            set { m_L3CacheSpeed = value; }
        }
        public string Level
        {
            get { return m_Level; }
            set { m_Level = value; }
        }
        public string Manufacturer
        {
            get { return m_Manufacturer; }
            set { m_Manufacturer = value; }
        }
        public string MaxClockSpeed
        {
            get { return m_MaxClockSpeed; }
            set { m_MaxClockSpeed = value; }
        }
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        public string NumberOfCores
        {
            get { return m_NumberOfCores; }
            set { m_NumberOfCores = value; }
        }
        public string NumberOfLogicalProcessors
        {
            get { return m_NumberOfLogicalProcessors; }
            set { m_NumberOfLogicalProcessors = value; }
        }
        public string ProcessorId
        {
            get { return m_ProcessorId; }
            set { m_ProcessorId = value; }
        }
        public string ProcessorType
        {
            get { return m_ProcessorType; }
            set { m_ProcessorType = value; }
        }
        public string Revision
        {
            get { return m_Revision; }
            set { m_Revision = value; }
        }
        public string Role
        {
            get { return m_Role; }
            set { m_Role = value; }
        }
        public string SocketDesignation
        {
            get { return m_SocketDesignation; }
            set { m_SocketDesignation = value; }
        }
        public string Stepping
        {
            get { return m_Stepping; }
            set { m_Stepping = value; }
        }
        public string UniqueId
        {
            get { return m_UniqueId; }
            set { m_UniqueId = value; }
        }
        public string Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }
       

        public Win32_ProcessorChild(XmlReader xr)
        {
            m_ProcessorNumber = xr.Name.Substring(9);
            m_AddressWidth = xr.GetAttribute("AddressWidth");
            m_Architecture = xr.GetAttribute("Architecture");
            m_Caption = xr.GetAttribute("Caption");
            m_DataWidth = xr.GetAttribute("DataWidth");
            m_Description = xr.GetAttribute("Description");
            m_DeviceID = xr.GetAttribute("DeviceID");
            m_Family = xr.GetAttribute("Family");
            m_L2CacheSize = xr.GetAttribute("L2CacheSize");
            m_L2CacheSpeed = xr.GetAttribute("L2CacheSpeed");
            m_L3CacheSize = xr.GetAttribute("L3CacheSize");
            m_L3CacheSpeed = xr.GetAttribute("L3CacheSpeed");
            m_Level = xr.GetAttribute("Level");
            m_Manufacturer = xr.GetAttribute("Manufacturer");
            m_MaxClockSpeed = xr.GetAttribute("MaxClockSpeed");
            m_Name = xr.GetAttribute("Name");
            m_NumberOfCores = xr.GetAttribute("NumberOfCores");
            m_NumberOfLogicalProcessors = xr.GetAttribute("NumberOfLogicalProcessors");
            m_ProcessorId = xr.GetAttribute("ProcessorId");
            m_ProcessorType = xr.GetAttribute("ProcessorType");
            m_Revision = xr.GetAttribute("Revision");
            m_Role = xr.GetAttribute("Role");
            m_SocketDesignation = xr.GetAttribute("SocketDesignation");
            m_Stepping = xr.GetAttribute("Stepping");
            m_UniqueId = xr.GetAttribute("UniqueId");
            m_Version = xr.GetAttribute("Version");
        }
    }
}
