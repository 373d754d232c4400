-- Schema of the Sqlite store: one table per entity, named as the class, one column per public
-- property; flags are one-character text, '1' or '0'. The rows are the shipped starting data.

CREATE TABLE [User] (UserId INTEGER, Name TEXT, MobileNumber TEXT, EmailId TEXT, LoginId TEXT, Password TEXT, PasswordUpdateDate TEXT, LastLoginDT TEXT, FailedLoginCount INTEGER, RoleId INTEGER, DepartmentId INTEGER, Status TEXT, QuestionId INTEGER, SecondPassword TEXT, ThirdPassword TEXT, FourthPassword TEXT, FifthPassword TEXT, Answer TEXT, ActionBy TEXT, ActionDate TEXT, RefreshToken TEXT, RefreshTokenExpiryTime TEXT);
CREATE TABLE [UserActivity] (Id INTEGER, Details TEXT, DTC TEXT, UpdatedBy TEXT, UpdatedFor TEXT, Comment TEXT, Extra1 TEXT);
CREATE TABLE [ValidateMaster] (Menu TEXT, ControlName TEXT, ValidateType INTEGER, Length INTEGER, ErrorId TEXT, ErrorMsg TEXT, Active TEXT);
CREATE TABLE [Dept] (DeptId INTEGER, Name TEXT, Status TEXT, EmailId TEXT, Forms TEXT, NXForms TEXT);
CREATE TABLE [Role] (RoleId INTEGER, Name TEXT, Status TEXT);
CREATE TABLE [RoleAccess] (OptionId INTEGER, RoleId INTEGER, HasNew TEXT, HasEdit TEXT, HasView TEXT, HasApprove TEXT, RoleName TEXT);
CREATE TABLE [AuditLog] (Id INTEGER, Comment TEXT, ModuleName TEXT, DTC TEXT, ActionBy TEXT, ActionType TEXT, ActionDetails TEXT);
CREATE TABLE [Question] (Id INTEGER, Name TEXT);
CREATE TABLE [ResetPassReq] (Id INTEGER, LoginId TEXT, RequestTime TEXT, ApproveTime TEXT, ApprovedBy TEXT, IsApproved TEXT);

INSERT INTO [User] VALUES (1, 'Administrator', NULL, 'admin@ideal.local', 'admin', 'Admin@123', NULL, NULL, 0, 1, 1, '1', 1, NULL, NULL, NULL, NULL, 'Blue', 'admin', NULL, NULL, NULL);
INSERT INTO [Question] VALUES (1, 'What is your favourite colour?');
INSERT INTO [Question] VALUES (2, 'What was the name of your first pet?');
INSERT INTO [Question] VALUES (3, 'In which city were you born?');
INSERT INTO [ValidateMaster] VALUES ('UserCreate', 'PropPubStrName', 1, 0, 'VALIDATION_REQ_NAME', 'Name is required.', '1');
INSERT INTO [ValidateMaster] VALUES ('UserCreate', 'PropPubStrEmail', 5, 0, 'VALIDATION_VALID_EMAIL', 'Enter a valid e-mail address.', '1');
INSERT INTO [ValidateMaster] VALUES ('UserCreate', 'PropPubIntRoleId', 1, 0, 'VALIDATION_ROLE_REQ', 'Role is required.', '1');
INSERT INTO [ValidateMaster] VALUES ('UserCreate', 'PropPubStrLoginId', 14, 0, 'VALIDATION_LOGINID_INVALID', 'Login id may hold only letters, digits, dot, dash and underscore.', '1');
INSERT INTO [ValidateMaster] VALUES ('UserCreate', 'PropPubStrPassword', 9, 0, 'VALIDATION_PASSWORD_COMPLEXITY', 'Password needs 8 to 15 characters with upper and lower case letters, a digit and a special character.', '1');
INSERT INTO [ValidateMaster] VALUES ('UserEdit', 'PropPubStrName', 1, 0, 'VALIDATION_REQ_NAME', 'Name is required.', '1');
INSERT INTO [ValidateMaster] VALUES ('UserEdit', 'PropPubStrEmail', 5, 0, 'VALIDATION_VALID_EMAIL', 'Enter a valid e-mail address.', '1');
