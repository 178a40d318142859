-- Database of the admission portal (SQL Server, T-SQL). Run into an empty database; batches split on GO.
-- Tables, back-office views, the two login procedures, and a small seed.

-- Applicants. studid is NOT an identity: insertstage1 inserts max(studid)+1 explicitly.
CREATE TABLE student_online (
  studid int NOT NULL PRIMARY KEY,
  appno int NULL,
  fname nvarchar(100) NULL,
  mname nvarchar(100) NULL,
  lname nvarchar(100) NULL,
  dob datetime NULL,
  gender nvarchar(20) NULL,
  email nvarchar(200) NULL,
  mobile nvarchar(30) NULL,
  password nvarchar(200) NULL,
  level nvarchar(20) NULL,
  courseid int NULL,
  program1 nvarchar(20) NULL,
  program2 nvarchar(20) NULL,
  program3 nvarchar(20) NULL,
  Applying_year nvarchar(10) NULL,
  Nationality nvarchar(20) NULL,
  Ccountry int NULL DEFAULT 0,
  Cstate int NULL DEFAULT 0,
  Ccity int NULL DEFAULT 0,
  Pcountry int NULL DEFAULT 0,
  address_current2 nvarchar(200) NULL,
  nricity nvarchar(200) NULL,
  nrischoolcity nvarchar(200) NULL,
  schoolname nvarchar(200) NULL,
  schoolcountry nvarchar(50) NULL,
  otherschoolcountry nvarchar(100) NULL,
  enquirysourse nvarchar(100) NULL,
  coaching nvarchar(200) NULL,
  othercoaching nvarchar(200) NULL,
  appcat nvarchar(50) NULL,
  examcat nvarchar(50) NULL,
  applicationmade nvarchar(50) NULL,
  score nvarchar(20) NULL,
  tenpassyear nvarchar(10) NULL,
  tenmarks nvarchar(20) NULL,
  twelveappear nvarchar(50) NULL,
  twelvepassyear nvarchar(10) NULL,
  twelvemarks nvarchar(20) NULL,
  twelveotherstram nvarchar(50) NULL,
  twelvecollege nvarchar(200) NULL,
  grdappear nvarchar(50) NULL,
  grdpassyear nvarchar(10) NULL,
  grdmarks nvarchar(20) NULL,
  grdstram nvarchar(200) NULL,
  category nvarchar(50) NULL,
  domicle nvarchar(20) NULL,
  address_permanent1 nvarchar(500) NULL,
  address_permanent2 nvarchar(500) NULL,
  address_permanent3 nvarchar(500) NULL,
  address_permanent4 nvarchar(500) NULL,
  address_permanent5 nvarchar(500) NULL,
  address_permanent6 nvarchar(500) NULL,
  Ppincode nvarchar(20) NULL,
  examcity nvarchar(100) NULL,
  examcity2 nvarchar(100) NULL,
  uploadimg nvarchar(200) NULL,
  fillstatus nvarchar(20) NULL,
  appstatus nvarchar(50) NULL,
  status int NULL DEFAULT 0,
  UpdatedStatus int NULL DEFAULT 0,
  emailverify int NULL DEFAULT 0,
  mobileverify int NULL DEFAULT 0,
  checkcode nvarchar(20) NULL,
  feepayment int NULL DEFAULT 0,
  amount nvarchar(50) NULL,
  paymentdate datetime NULL,
  orderInfo nvarchar(100) NULL,
  transactionNo nvarchar(100) NULL,
  vpcmessage nvarchar(200) NULL,
  Payment_mode nvarchar(50) NULL,
  paymentsubmode nvarchar(50) NULL,
  merchTxnRef nvarchar(100) NULL,
  trdate datetime NULL DEFAULT (getdate()),
  addeddate datetime NULL DEFAULT (getdate()),
  ip nvarchar(50) NULL,
  facebookuser int NULL DEFAULT 0,
  crminsertflag int NULL DEFAULT 0,
  crmleadguid nvarchar(100) NULL,
  isopportunitycreated int NULL DEFAULT 0,
  adminlock int NULL DEFAULT 0,
  contactflag int NULL DEFAULT 0,
  SalesForceID nvarchar(100) NULL,
  SF_Status1 nvarchar(max) NULL,
  SF_Status2 nvarchar(max) NULL,
  SF_Status3 nvarchar(max) NULL,
  SF_Status4 nvarchar(max) NULL,
  SF_Flag int NULL DEFAULT 0,
  Datasource nvarchar(100) NULL,
  Lead_Subsource1 nvarchar(200) NULL,
  marketing_code nvarchar(100) NULL,
  bookseller_code nvarchar(100) NULL,
  utm_source nvarchar(200) NULL,
  utm_medium nvarchar(200) NULL,
  utm_campaign nvarchar(200) NULL,
  term nvarchar(200) NULL,
  device nvarchar(100) NULL,
  creative nvarchar(200) NULL,
  loc_physical_ms nvarchar(100) NULL,
  adgroup nvarchar(200) NULL,
  placement nvarchar(200) NULL,
  target nvarchar(200) NULL,
  gclid nvarchar(500) NULL
)
GO
CREATE TABLE tb_student_application_support (
  id int IDENTITY(1,1) PRIMARY KEY,
  student_id int NOT NULL,
  complete_stage int NULL DEFAULT 0,
  tenthmarktype nvarchar(20) NULL,
  created_on datetime NULL DEFAULT (getdate())
)
GO
CREATE TABLE tb_application_no (appno int IDENTITY(100001,1) PRIMARY KEY, student_id int, courseid nvarchar(50), Applying_year nvarchar(10), created_on datetime DEFAULT (getdate()))
GO
CREATE TABLE tb_sms_mail_result (id int IDENTITY(1,1) PRIMARY KEY, is_sms int, is_mail int, result nvarchar(max), student_id nvarchar(50), mobile nvarchar(50), type nvarchar(50), created_on datetime DEFAULT (getdate()))
GO
-- amount: the fee in the currency's own unit (read with Convert.ToInt32); AmountCurrencyWise: the fee in INR.
CREATE TABLE tb_application_fee_master (
  id int IDENTITY(1,1) PRIMARY KEY,
  currency varchar(10) NOT NULL,
  amount int NOT NULL,
  AmountCurrencyWise decimal(18,2) NOT NULL DEFAULT 0,
  CurrencyUpdateDate datetime NULL
)
GO
CREATE TABLE tb_student_application_Payment_List (
  id int IDENTITY(1,1) PRIMARY KEY,
  feepayment int NULL DEFAULT 0,
  paymentdate datetime NULL DEFAULT (getdate()),
  amount nvarchar(50) NULL,
  orderInfo nvarchar(100) NULL,
  transactionNo nvarchar(100) NULL,
  vpcmessage nvarchar(200) NULL,
  Payment_mode nvarchar(50) NULL,
  response nvarchar(max) NULL,
  ORDERID nvarchar(100) NULL
)
GO
CREATE TABLE tb_1001_sms_otp (
  id int IDENTITY(1,1) PRIMARY KEY,
  otp_message nvarchar(max) NULL,
  otp nvarchar(20) NULL,
  name nvarchar(200) NULL,
  email nvarchar(200) NULL,
  mobile nvarchar(30) NULL,
  response_message nvarchar(max) NULL,
  visible int NULL DEFAULT 0,
  created_on datetime NULL DEFAULT (getdate())
)
GO
CREATE TABLE tb_1002_error_log (
  id int IDENTITY(1,1) PRIMARY KEY,
  error_msg nvarchar(max) NULL,
  error_action nvarchar(200) NULL,
  error_type nvarchar(100) NULL,
  created_on datetime NULL DEFAULT (getdate()),
  student_id int NULL
)
GO
-- Lookups. Codes are fixed (the code tests Countrycode 111 = India), so no identities here.
CREATE TABLE country (
  Countrycode int NOT NULL PRIMARY KEY,
  countryname nvarchar(100) NOT NULL,
  status int NOT NULL DEFAULT 1
)
GO
CREATE TABLE STBL_STATE (
  stid int NOT NULL PRIMARY KEY,
  STATENAME nvarchar(100) NOT NULL,
  Countrycode int NOT NULL,
  SAP_STATE varchar(10) NULL,
  status int NOT NULL DEFAULT 1,
  UNAME nvarchar(50) NULL,
  TRDATE datetime NULL DEFAULT (getdate())
)
GO
CREATE TABLE STBL_CITY (
  city_id int NOT NULL PRIMARY KEY,
  cityname nvarchar(100) NOT NULL,
  stid int NOT NULL,
  status int NOT NULL DEFAULT 1
)
GO
CREATE TABLE STBL_COURSE (
  C_ID int NOT NULL PRIMARY KEY,
  C_NAME nvarchar(200) NOT NULL,
  COURSETYPE varchar(10) NOT NULL,
  status int NOT NULL DEFAULT 1
)
GO
CREATE TABLE STBL_COURSESTREAM (
  CS_ID int NOT NULL PRIMARY KEY,
  C_ID int NOT NULL,
  cs_name nvarchar(200) NOT NULL,
  CS_CODE varchar(20) NULL,
  status int NOT NULL DEFAULT 1
)
GO
CREATE TABLE STBL_ENQUIRYSOURCE (
  enqsrcid int NOT NULL PRIMARY KEY,
  enquirysource nvarchar(100) NOT NULL,
  status int NOT NULL DEFAULT 1
)
GO
CREATE TABLE stbl_coaching_2019 (
  id int NOT NULL PRIMARY KEY,
  name nvarchar(200) NOT NULL,
  status int NOT NULL DEFAULT 1
)
GO
-- Back-office staff; password is plain text (the controller passes it as typed).
CREATE TABLE tb_5001_backoffice_user (
  trid int IDENTITY(1,1) PRIMARY KEY,
  name nvarchar(100) NOT NULL,
  email nvarchar(200) NULL,
  userid varchar(20) NOT NULL,
  password varchar(20) NOT NULL,
  status int NOT NULL DEFAULT 1,
  created_on datetime NULL DEFAULT (getdate())
)
GO
-- Back-office names: views over the applicant side's tables.
CREATE VIEW tb_5022_country AS
SELECT Countrycode, countryname, status FROM country
GO
CREATE VIEW tb_5019_STBL_STATE AS
SELECT stid, STATENAME, Countrycode, SAP_STATE, status, UNAME, TRDATE FROM STBL_STATE
GO
CREATE VIEW tb_5021_student_online AS
SELECT studid, appno, fname, mname, lname, dob, gender, email, mobile, courseid, Nationality,
       status, appstatus, UpdatedStatus, fillstatus, feepayment, trdate, addeddate
FROM student_online
GO
CREATE PROCEDURE sp_login_check_app @email varchar(200), @password varchar(200), @result int OUTPUT AS
BEGIN
  SET NOCOUNT ON
  IF EXISTS (SELECT studid FROM student_online WHERE email = @email AND password = @password)
  BEGIN
    SELECT fname, studid, fillstatus, appno FROM student_online WHERE email = @email AND password = @password
    SET @result = 1
  END
  ELSE
  BEGIN
    SET @result = 0
  END
END
GO
CREATE PROCEDURE sp_LoginCheck @UserId varchar(20), @UserPassword varchar(20), @result int OUTPUT AS
BEGIN
  SET NOCOUNT ON
  IF EXISTS (SELECT trid FROM tb_5001_backoffice_user WHERE userid = @UserId AND password = @UserPassword AND status = 1)
  BEGIN
    SELECT trid, name, email FROM tb_5001_backoffice_user WHERE userid = @UserId AND password = @UserPassword AND status = 1
    SET @result = 1
  END
  ELSE
  BEGIN
    SET @result = 0
  END
END
GO
-- Seed ----------------------------------------------------------------------
INSERT INTO country (Countrycode, countryname, status) VALUES
(111, 'India', 1), (150, 'Nepal', 1), (191, 'Singapore', 1), (224, 'United Arab Emirates', 1), (230, 'United Kingdom', 1), (231, 'United States', 1)
GO
INSERT INTO STBL_STATE (stid, STATENAME, Countrycode, SAP_STATE, status, UNAME) VALUES
(1, 'Uttarakhand', 111, 'UK', 1, 'admin'), (2, 'Delhi', 111, 'DL', 1, 'admin'), (3, 'Uttar Pradesh', 111, 'UP', 1, 'admin'),
(4, 'Maharashtra', 111, 'MH', 1, 'admin'), (5, 'Bagmati', 150, 'BA', 1, 'admin')
GO
INSERT INTO STBL_CITY (city_id, cityname, stid, status) VALUES
(1, 'Dehradun', 1, 1), (2, 'Haridwar', 1, 1), (3, 'New Delhi', 2, 1), (4, 'Lucknow', 3, 1), (5, 'Mumbai', 4, 1), (6, 'Pune', 4, 1), (7, 'Kathmandu', 5, 1)
GO
INSERT INTO STBL_COURSE (C_ID, C_NAME, COURSETYPE, status) VALUES
(1, 'B.Tech', 'UG', 1), (2, 'BBA', 'UG', 1), (3, 'M.Tech', 'PG', 1), (4, 'MBA', 'PG', 1)
GO
INSERT INTO STBL_COURSESTREAM (CS_ID, C_ID, cs_name, CS_CODE, status) VALUES
(1, 1, 'Computer Science Engineering', 'BTCSE', 1), (2, 1, 'Mechanical Engineering', 'BTME', 1),
(3, 2, 'BBA General', 'BBAGEN', 1), (4, 3, 'Data Science', 'MTDS', 1),
(5, 4, 'MBA Business Analytics', 'MBABA', 1), (6, 4, 'MBA Energy Management', 'MBAEM', 1)
GO
INSERT INTO STBL_ENQUIRYSOURCE (enqsrcid, enquirysource, status) VALUES
(1, 'Newspaper', 1), (2, 'Website', 1), (3, 'Social Media', 1), (4, 'Coaching Centre', 1), (5, 'Friends/Family', 1)
GO
INSERT INTO stbl_coaching_2019 (id, name, status) VALUES
(1, 'Apex Coaching Centre', 1), (2, 'Pinnacle Institute', 1), (3, 'Summit Classes', 1)
GO
-- CurrencyUpdateDate NULL: the code then tries the rate service (unreachable) and falls back to AmountCurrencyWise.
INSERT INTO tb_application_fee_master (currency, amount, AmountCurrencyWise, CurrencyUpdateDate) VALUES
('inr', 1500, 1500.00, NULL), ('usd', 50, 4150.00, NULL)
GO
INSERT INTO tb_5001_backoffice_user (name, email, userid, password, status) VALUES
('Portal Admin', 'admin@apply-portal.example', 'admin', 'Admin@123', 1)
GO
