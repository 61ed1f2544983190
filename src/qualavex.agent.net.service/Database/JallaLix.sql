-- Schema of the service's database (Database/JallaLix.sdf), run once on a new, empty file.
CREATE TABLE Patients (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    FirstName nvarchar(100),
    LastName nvarchar(100),
    Dob datetime,
    MiddleName nvarchar(100)
);
CREATE TABLE Results (
    rid INTEGER PRIMARY KEY AUTOINCREMENT,
    pid int NOT NULL REFERENCES Patients (id),
    ResultText ntext,
    ReceiveDate datetime,
    Filename nvarchar(260),
    DeleteFlag nvarchar(1),
    ReadFlag nvarchar(1),
    Size nvarchar(50),
    Description nvarchar(4000)
);
CREATE TABLE Messages (
    Mid INTEGER PRIMARY KEY AUTOINCREMENT,
    MessageText ntext,
    ReceiveDate datetime,
    DeleteFlag nvarchar(1),
    ReadFlag nvarchar(1),
    Size nvarchar(50),
    Filename nvarchar(260)
);
