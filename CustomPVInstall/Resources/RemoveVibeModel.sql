use master
go
drop database VibeModel
go
