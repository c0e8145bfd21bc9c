-- Stand-in for the JK platform's database (it cannot be had here): only the tables and columns
-- that SyncDataHelper reads (JK_OrgInfo, JK_ClassInfo, JK_ChildInfo) and writes (TBQQ_ChildAbsence).
CREATE TABLE JK_OrgInfo (OrgID nvarchar(100), SchoolID nvarchar(100), SchoolName nvarchar(200), OrgName nvarchar(200), AreaID nvarchar(100), AreaName nvarchar(200), IsDeleted int);
CREATE TABLE JK_ClassInfo (SchoolID nvarchar(100), ClassName nvarchar(100), Boy int, Girl int);
CREATE TABLE JK_ChildInfo (ChildID nvarchar(100), OrgID nvarchar(100), AreaID nvarchar(100), AreaName nvarchar(200), ChildName nvarchar(100), IDCode nvarchar(50), Grade nvarchar(50),
  Class nvarchar(50), Gender nvarchar(10), Birthday nvarchar(50), Status nvarchar(20), IsDeleted int, CreateTime nvarchar(50), UpdateTime nvarchar(50));
CREATE TABLE TBQQ_ChildAbsence (ChildID nvarchar(100), ChildName nvarchar(100), IDCode nvarchar(50), AbsenceNumber nvarchar(20), AbsenceDate nvarchar(50), Casenature nvarchar(20),
  DisinfectionDate nvarchar(50), isOlations nvarchar(10), Visitinghospital nvarchar(200), VisitingDate nvarchar(50), Injuredlocation nvarchar(200), Remark nvarchar(1000),
  DisposalContent nvarchar(1000), Disease nvarchar(4000), Symptom nvarchar(4000), Hurt nvarchar(4000), Reason nvarchar(4000), ParentName nvarchar(100), ParentPhoneNumber nvarchar(50),
  CreateTime nvarchar(50), UpdateTime nvarchar(50), IsDeleted int);
