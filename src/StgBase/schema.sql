-- mc7webpush schema, version 754: the tables that the service reads and writes.
CREATE TABLE McGlobalConfig (
    gc_name nvarchar(100) NOT NULL PRIMARY KEY,
    gc_value nvarchar(4000) NOT NULL
);
CREATE TABLE DirUser (
    du_id uniqueidentifier NOT NULL PRIMARY KEY,
    du_email nvarchar(256) NOT NULL
);
CREATE TABLE WpuUserSubscription (
    ud_id int IDENTITY(1,1) PRIMARY KEY,
    du_id uniqueidentifier NOT NULL,
    ud_subscription nvarchar(4000) NOT NULL
);
CREATE TABLE WpuUserNotifyRule (
    du_id uniqueidentifier NOT NULL PRIMARY KEY,
    ur_flag int NOT NULL,
    ur_utcoffset bigint NOT NULL,
    ur_weekday int NOT NULL,
    ur_begintime bigint NOT NULL,
    ur_endtime bigint NOT NULL
);
CREATE TABLE WpuMailNotifyList (
    mn_id int IDENTITY(1,1) PRIMARY KEY,
    du_id uniqueidentifier NOT NULL,
    mn_mmid int NOT NULL,
    mn_subject nvarchar(400) NOT NULL,
    mn_from nvarchar(400) NOT NULL,
    mn_rstime datetime NOT NULL,
    mn_time datetime NOT NULL
);
CREATE TABLE CalAppointment (
    ca_id int IDENTITY(1,1) PRIMARY KEY,
    du_id uniqueidentifier NOT NULL,
    ca_calname nvarchar(200) NOT NULL,
    ca_subject nvarchar(400) NOT NULL,
    ca_remindtime datetime NOT NULL
);
CREATE TABLE WpuCalendarNotifyList (
    cn_id int IDENTITY(1,1) PRIMARY KEY,
    ca_id int NOT NULL,
    du_id uniqueidentifier NOT NULL,
    cn_calname nvarchar(200) NOT NULL,
    cn_subject nvarchar(400) NOT NULL,
    cn_sent int NOT NULL,
    cn_time datetime NOT NULL
);
CREATE TABLE WpuBoardNotifyList (
    bn_id int IDENTITY(1,1) PRIMARY KEY,
    du_id uniqueidentifier NOT NULL,
    bn_btid int NOT NULL,
    bn_boardname nvarchar(200) NOT NULL,
    bn_writer nvarchar(200) NOT NULL,
    bn_subject nvarchar(400) NOT NULL,
    bn_notifytype int NOT NULL,
    bn_time datetime NOT NULL
);
CREATE TABLE WpuApvNotifyList (
    an_id int IDENTITY(1,1) PRIMARY KEY,
    du_id uniqueidentifier NOT NULL,
    an_apdid int NOT NULL,
    an_drafter nvarchar(200) NOT NULL,
    an_subject nvarchar(400) NOT NULL,
    an_comment nvarchar(1000) NOT NULL,
    an_acttype int NOT NULL,
    an_actdate nvarchar(30) NOT NULL,
    an_apvtype nvarchar(30) NOT NULL,
    an_time datetime NOT NULL
);
INSERT INTO McGlobalConfig (gc_name, gc_value) VALUES ('SchemaVersion', '754');
