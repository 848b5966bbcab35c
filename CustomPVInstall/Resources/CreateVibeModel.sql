create database VibeModel
GO
use VibeModel
GO
create table AppInfo (property nvarchar(50), value nvarchar(50))
GO
insert into AppInfo (property, value) values ('Schema Version', '1.0.0.0')
GO
