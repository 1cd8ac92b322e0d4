<Strategy Ver='5.3a' RunType="BCP" Table='GL_account' FileName='' ></Strategy>
insert into GL_account (ccode, cname) values (N'1001', N'库存现金'), (N'1002', N'银行存款')
GO
<Strategy Ver='5.3a' RunType="Skip"></Strategy>
update GL_account set cname = N'现金' where ccode = N'1001'
GO
<Strategy Ver='5.3a,5.3b' RunType="OnlyRun"></Strategy>
delete from GL_account where ccode = N'9999'
