-- The settings rows that each pass of 上海直报 reads. Times are times of day; {date} is filled with
-- today's date, {XX区} with the district's user name; jxrareacbmb is a string.Format template
-- ({0} district, {1} unreported schools, {2} schools not checked in).
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('mrsprphone', '13800000000');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('rbldcellphone', '13800000001');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('curphone', '');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('curgrade', '');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('schooltypenamex', '');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('daytimeOne1', '09:00:00');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbtime', '09:30');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbtimex', '10:00');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbmb', '{date}因病缺课缺勤日报尚未填报，请尽快填报。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbmbx', '{date}贵校因病缺课缺勤日报尚未填报，请督促填报。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbtime10', '10:00');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbtimex10', '10:30');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbmb10', '{date}因病缺课缺勤日报尚未填报，请尽快填报。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('cbmbx10', '{date}贵校因病缺课缺勤日报尚未填报，请督促填报。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('kbtime', '12:30');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('kbtimex', '13:00');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('kbmb', '{date}午检打卡尚未完成，请尽快打卡。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('kbmbx', '{date}贵校午检打卡尚未完成，请督促打卡。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('jxrareacbtime', '16:00');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('jxrareacbmb', '{0}今日尚有{1}所学校未报因病缺课缺勤日报，{2}所学校未午检打卡，请督促。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('fjxrcbtime', '09:30');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('fjxrcbtime10', '10:00');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('fjxrcbmb', '{date}（休假日）因病缺课缺勤日报尚未填报，请尽快填报。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('fjxrareacbtime', '16:00');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('fjxrareacbmb', '{XX区}今日尚有学校未报因病缺课缺勤日报，请督促。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('miaomessage', '{学校名称}于{时间}出现{苗子名称}苗头，请及时处置。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('jiumessage', '{学校名称}于{时间}出现{苗子名称}苗头，请及时处置。');
INSERT INTO adf_datadic (diccode, dicvalue) VALUES ('checkmessage', '{学校名称}于{时间}出现{苗子名称}苗头，请及时处置。');
INSERT INTO report_configure (ispressreport) VALUES (0);
INSERT INTO report_JKService_Config (Platform, GetDataStatus, SendDataStatus) VALUES ('JKPlatform', 0, 0);
