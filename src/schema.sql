-- The local database of 上海直报: only the tables, columns and the view that the program uses.
-- Plain SQL that both SQL Server and SQLite take.
CREATE TABLE adf_datadic (diccode nvarchar(100), dicvalue nvarchar(2000));
CREATE TABLE adf_user (usercode nvarchar(100), username nvarchar(100), CountyName nvarchar(100), fzcellphone1 nvarchar(50), fzcellphone2 nvarchar(50), fzcellphone3 nvarchar(50), departmentcellphone nvarchar(50));
CREATE TABLE adf_userrole (UserCode nvarchar(100), RoleCode nvarchar(100));
CREATE TABLE report_configure (ispressreport int);
CREATE TABLE report_teaching_calendar (teachingdate date, IsClasses nvarchar(20));
CREATE TABLE report_county (countyname nvarchar(100));
CREATE TABLE report_community (CommunityCode nvarchar(100), CommunityName nvarchar(100));
CREATE TABLE report_school (SchoolCode nvarchar(100), SchoolId nvarchar(100), SchoolName nvarchar(200), SchoolNumber nvarchar(100), SchoolTypeName nvarchar(50), SchoolNature nvarchar(50),
  CityName nvarchar(100), CountyName nvarchar(100), CommunityName nvarchar(100), isDirectly nvarchar(10), isInternational nvarchar(10), organizationcode nvarchar(100),
  Contacts nvarchar(100), ContactsPhone nvarchar(50), SchoolLeaders nvarchar(100), LContactsPhone nvarchar(50),
  studentpeoples int, femalenumber int, malenumber int, GradeNumber int, ClassNumber int, ModifyDate datetime);
CREATE TABLE report_schoolclass (SchoolClassCode nvarchar(100), SchoolCode nvarchar(100), SchoolClassName nvarchar(100), FemaleNumber int, MaleNumber int);
CREATE TABLE report_student (studentcode nvarchar(100), schoolcode nvarchar(100), studentName nvarchar(100), idcard nvarchar(50), grade nvarchar(50), class nvarchar(50), gender nvarchar(10),
  age int, IsValid int DEFAULT 1, createdate datetime, createusercode nvarchar(100), modifydate datetime);
CREATE TABLE report_yqzb_other (YQZBStudentCode nvarchar(100), OtherUserId nvarchar(100));
CREATE TABLE report_student_absence (AbsenceCode nvarchar(100), SchoolCode nvarchar(100), AbsenceDate date, Grade nvarchar(50), Class nvarchar(50), OtherGrade nvarchar(50), Gender nvarchar(10),
  StudentName nvarchar(100), IdCard nvarchar(50), Age int, Casenature nvarchar(20), CaseStatus nvarchar(20), Remark nvarchar(1000), AbsenceNumber nvarchar(20), Disease nvarchar(1000),
  OtherDisease nvarchar(1000), Symptom nvarchar(1000), OtherSymptom nvarchar(1000), Hurt nvarchar(1000), OtherHurt nvarchar(1000), Degree nvarchar(50), ReprotCode nvarchar(100),
  DisinfectionDate nvarchar(50), isOlations nvarchar(10), Visitinghospital nvarchar(200), VisitingDate nvarchar(50), Injuredlocation nvarchar(200), DisposalContent nvarchar(1000),
  ParentName nvarchar(100), ParentPhoneNumber nvarchar(50), CreateDate datetime, CreateUserCode nvarchar(100), ModifyDate datetime, ModifyUserCode nvarchar(100));
CREATE TABLE report_absencedetail (AbsenceCode nvarchar(100), DiseaseCode nvarchar(100), DiseaseTypeCode nvarchar(100), DiseaseName nvarchar(200), OtherDiseaseName nvarchar(200));
CREATE TABLE report_diseasetype (DiseaseTypeCode nvarchar(100), DiseaseTypeName nvarchar(200), ParentCode nvarchar(100));
CREATE TABLE report_teacher_absence (AbsenceCode nvarchar(100), SchoolCode nvarchar(100), AbsenceDate date, CreateDate datetime);
CREATE TABLE report_noabsence (NoAbsenceId nvarchar(100), SchoolCode nvarchar(100), TianBiaoDate date, WuRenLeiXing nvarchar(20), CreateDate datetime);
CREATE TABLE report_suspension (SuspensionId nvarchar(100), SchoolCode nvarchar(100), SuspnDate date, IsClasses nvarchar(20), SuspensionType nvarchar(20), CreateDate datetime);
CREATE TABLE report_emergency (EmergencyId nvarchar(100), SchoolCode nvarchar(100), CreateDate datetime);
CREATE TABLE Report_NoonSignIn (SignInCode nvarchar(100), SchoolCode nvarchar(100), CreateDate datetime);
CREATE TABLE Report_Student_Absence_Management (AbsenceCode nvarchar(100), SchoolCode nvarchar(100), isBlackSchool int);
CREATE TABLE report_standard (StandardCode nvarchar(100), StandardName nvarchar(200), StandardTypeName nvarchar(200), StandardType nvarchar(20), DiseaseCode nvarchar(100),
  DiseaseCode2 nvarchar(100), DiseaseCode3 nvarchar(100), StandardDay int, StandardPeoples int, ThresholdCondition nvarchar(200), ThresholdCriteria nvarchar(200), sType nvarchar(20), StandardOrder int);
CREATE TABLE Report_Seedling (SeedlingCode nvarchar(100), StandardCode nvarchar(100), SeedlingClaim nvarchar(200), SeedlingName nvarchar(200), StandardTypeName nvarchar(200), StandardType nvarchar(20),
  DiseaseCode nvarchar(100), DiseaseCode2 nvarchar(100), DiseaseCode3 nvarchar(100), StandardDay int, StandardPeoples int, StandardOrder int, ThresholdCondition nvarchar(200),
  ThresholdCriteria nvarchar(200), sType nvarchar(20), SchoolCode nvarchar(100), SchoolNumber nvarchar(100), SchoolName nvarchar(200), CityName nvarchar(100), CountyName nvarchar(100),
  CommunityName nvarchar(100), Grade nvarchar(50), Class nvarchar(50), Contacts nvarchar(100), ContactsPhone nvarchar(50), DiseaseNumber int, ResultStatues nvarchar(10), IsAccord nvarchar(10), CreateDate datetime);
CREATE TABLE report_seedlingcases (SeedlingCasesCode nvarchar(100), SeedlingCode nvarchar(100), AbsenceCode nvarchar(100), SchoolCode nvarchar(100), AbsenceDate date, Grade nvarchar(50),
  Class nvarchar(50), OtherGrade nvarchar(50), Gender nvarchar(10), StudentName nvarchar(100), Age int, Casenature nvarchar(20), CaseStatus nvarchar(20), Remark nvarchar(1000),
  AbsenceNumber nvarchar(20), Disease nvarchar(1000), OrthrDisease nvarchar(1000), Symptom nvarchar(1000), OrtherSymptom nvarchar(1000), Hurt nvarchar(1000), OrtherHurt nvarchar(1000),
  Degree nvarchar(50), ReprotCode nvarchar(100), CreateDate datetime, CreateUserCode nvarchar(100), ModifyDate datetime, ModifyUserCode nvarchar(100));
CREATE VIEW report_vseedlingdetail AS SELECT SeedlingCode, SeedlingClaim, SchoolCode, SchoolName, CountyName, ResultStatues, CreateDate FROM Report_Seedling;
CREATE TABLE Report_PhoneMessage (MessageCode nvarchar(100), title nvarchar(400), message nvarchar(4000), SchoolCodeArr nvarchar(4000), lettertype int, batchId nvarchar(100), code int,
  CreateDate datetime, CreateUserCode nvarchar(100));
CREATE TABLE Report_PhoneMessage_detail (MessageDetailCode nvarchar(100), MessageCode nvarchar(100), SendCommunityCode nvarchar(100), SendCityName nvarchar(100), SendCountyName nvarchar(100),
  SchoolCode nvarchar(100), PhoneNumber nvarchar(4000));
CREATE TABLE Report_QPhoneMessage_detail (MessageDetailCode nvarchar(100), MessageCode nvarchar(100), SeedlingCode nvarchar(100), SendCommunityCode nvarchar(100), SendCityName nvarchar(100),
  SendCountyName nvarchar(100), SchoolCode nvarchar(100), PhoneNumber nvarchar(4000), QPhoneNumber nvarchar(4000));
CREATE TABLE report_timingsend (timingsendcode nvarchar(100), sendmessage nvarchar(4000), sendphone nvarchar(4000), wxteamname nvarchar(100), sendappointmenttime datetime, remindertime datetime,
  sendstatus int, clicknum int, CreateDate datetime);
CREATE TABLE report_JKService_Config (Platform nvarchar(50), GetDataStatus int, SendDataStatus int);
