use [Demo]
GO
CREATE TABLE [GL_account] ([iid] int IDENTITY(1,1) NOT NULL, [ccode] nvarchar(20) NOT NULL, [cname] nvarchar(40) NULL,
	[bend] bit CONSTRAINT DF_GL_account_bend DEFAULT ((1)) NOT NULL)
