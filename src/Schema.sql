-- The information center's tables: the information platform's infos, recipients and receiver
-- records, and the push platform's requests, responses and image cache.
create table T_BAS_CLOUDINFORMATION (
    FID int primary key,
    FCLOUDINFORMATIONID int,
    FSTATUS int,
    FISTOP char(1),
    FCATEGORY int,
    FTITLE nvarchar(255),
    FCONTENT nvarchar(2000),
    FLINKURL nvarchar(2000),
    FIMAGEURL nvarchar(2000),
    FIMAGEMOBILEURL nvarchar(2000),
    FPATHSELECTED nvarchar(255),
    FPRODUCTVERSIONS varchar(255),
    FRECIPIENTID int,
    FSTARTDATE datetime,
    FENDDATE datetime,
    FUPDATEDATE datetime,
    FSYCHRODATE datetime,
    FIMAGE ntext,
    FIMAGEMOBILE ntext
);

create table T_BAS_INFORECIPIENT (
    FID int primary key,
    FNAME nvarchar(255),
    FHASADMIN char(1),
    FISALL char(1),
    FUPDATETIME datetime,
    FSYCHROTIME datetime
);

create table T_BAS_INFORECEIVER (
    FDETAILID bigint primary key,
    FID int,
    FKDPASSPORTID varchar(100)
);

create table T_BAS_INFOREJECTER (
    FDETAILID bigint primary key,
    FID int,
    FKDPASSPORTID varchar(100)
);

create table T_BAS_INFORECEIVERRECORD (
    FID int primary key,
    FINFORMATIONID varchar(100),
    FUSERID int,
    FSHOWTIME datetime,
    FPLATFORM int
);

create table T_BAS_INFOREQUESTS (
    FID int primary key,
    FCATEGROY int,
    FSOURCE int,
    FUID varchar(100),
    FUSERID bigint,
    FREQUESTTIME datetime
);

create table T_BAS_INFORESPONSE (
    FID varchar(100),
    FREQUESTID int,
    FSEQ int,
    FIMAGE nvarchar(2000),
    FCOURSEID int,
    FBROADCOUNT int,
    FTITLE nvarchar(30),
    FCLOSABLE char(1),
    FURLCODEPARAM nvarchar(255),
    FURLVALUE nvarchar(2000),
    FURLCLIENTID nvarchar(255),
    FDESC nvarchar(2000),
    FMOREURLCODEPARAM nvarchar(255),
    FMOREURLVALUE nvarchar(2000),
    FMOREURLCLIENTID nvarchar(255)
);

create table T_BAS_INFOIMAGERESOURCE (
    FID int primary key,
    FIMAGEURL nvarchar(2000),
    FIMAGEBASE64 ntext,
    FTIME datetime
);
