-- The database shared by TormeTra and Calratro: sqlite3 Database.db < Database.sql
-- Dates are text in the form that the OleDb stand-in binds a DateTime: yyyy-MM-dd HH:mm:ss.
CREATE TABLE tblPatients (PATID TEXT, LastName TEXT, FirstName TEXT, DOB TEXT, Sex TEXT);
CREATE TABLE tblStudies (StudyID INTEGER PRIMARY KEY AUTOINCREMENT, FKeyPATID TEXT, StudyDate TEXT, StudyTime TEXT, StudyUID TEXT,
  Date TEXT DEFAULT (date('now', 'localtime') || ' 00:00:00'), NImages INTEGER DEFAULT 0);
CREATE TABLE tblImages (ImageUID TEXT, FKeyStudyID INTEGER);
CREATE TABLE tbltermine (PatientID TEXT, LastName TEXT, FirstName TEXT, PatDOB TEXT, Sex TEXT, ExamDate TEXT);
CREATE VIEW view_studies AS SELECT * FROM tblStudies JOIN tblPatients ON PATID = FKeyPATID;
CREATE VIEW view_images AS SELECT ImageUID, FKeyStudyID AS FkeyStudyID FROM tblImages;
