use VibeModel
GO
if object_id('GetAppInfo') is not null drop procedure GetAppInfo
GO
create procedure GetAppInfo @property nvarchar(50) as select value from AppInfo where property = @property
GO
