-- Seed channel database of the Cyvidex program, built into programs.db at build time
-- (sqlite3 programs.db < programs.sql). Tables and columns as ProgramChannelManager's SQL and the
-- StorageItem classes ProgramChannel (Channel) and ProgramItem (Program) read them. The servers
-- named are stand-ins on 127.0.0.1: the web server at port 8090 and the MMS head-end at 8091.
CREATE TABLE Version(major INTEGER, minor INTEGER);
INSERT INTO Version VALUES(1, 0);

CREATE TABLE DnsCache(host VARCHAR(255), address VARCHAR(64));
INSERT INTO DnsCache VALUES('localhost', '127.0.0.1');

CREATE TABLE Channel(channelId CHAR(32) PRIMARY KEY, shortName VARCHAR(32), longName VARCHAR(64),
  description VARCHAR(255), language VARCHAR(32), link VARCHAR(255), linktext VARCHAR(255),
  logo VARCHAR(255), provider VARCHAR(64), [group] VARCHAR(32), quality VARCHAR(32),
  geoRestriction VARCHAR(64), serverUrl VARCHAR(64), eTag VARCHAR(128), videoThumbnail VARCHAR(64),
  epgUrl VARCHAR(64), mediaProfile VARCHAR(8192), status VARCHAR(64), statusmsg VARCHAR(255),
  treeBuilderUrl VARCHAR(128), channelIdentUrl VARCHAR(128), channelType VARCHAR(32), enabled BIT,
  radioBackgroundUrl VARCHAR(128), cdnUrl VARCHAR(128), exponent REAL, poolServerUrl VARCHAR(128),
  hasEpg BIT);
CREATE UNIQUE INDEX ProgramChannelIndex1 ON Channel(epgUrl);

-- mediaProfile NULL: ProgramChannel then uses its built-in audio and video profile.
-- news comes over the overlay (tree builder, CDN and pool set); music has neither tree builder
-- nor CDN, so it always streams from its MMS server.
INSERT INTO Channel VALUES('news', 'News', 'Cyvidex News', 'Placeholder news channel.', 'en',
  'http://127.0.0.1:8090/channels/news', 'News web site', '', 'Cyvidex', 'News', 'SD', '',
  'mms://127.0.0.1:8091/news', '', '', 'http://127.0.0.1:8090/epg/news.xml', NULL, 'online', '',
  'http://127.0.0.1:8090/tree/news', '', 'TV', 1, '', 'http://127.0.0.1:8090/cdn/news/', 5.0,
  'http://127.0.0.1:8090/pool', 1);
INSERT INTO Channel VALUES('music', 'Music', 'Cyvidex Music', 'Placeholder music channel.', 'en',
  'http://127.0.0.1:8090/channels/music', 'Music web site', '', 'Cyvidex', 'Music', 'SD', '',
  'mms://127.0.0.1:8091/music', '', '', 'http://127.0.0.1:8090/epg/music.xml', NULL, 'online', '',
  '', '', 'TV', 1, '', '', 5.0, '', 1);
INSERT INTO Channel VALUES('radio', 'Radio', 'Cyvidex Radio', 'Placeholder radio channel.', 'en',
  'http://127.0.0.1:8090/channels/radio', 'Radio web site', '', 'Cyvidex', 'Radio', 'SD', '',
  'mms://127.0.0.1:8091/radio', '', '', 'http://127.0.0.1:8090/epg/radio.xml', NULL, 'online', '',
  'http://127.0.0.1:8090/tree/radio', '', 'RADIO', 1, 'http://127.0.0.1:8090/radio/background.xaml',
  'http://127.0.0.1:8090/cdn/radio/', 5.0, 'http://127.0.0.1:8090/pool', 0);

CREATE TABLE Program(channelId CHAR(32), programId CHAR(32), programName VARCHAR(64),
  description VARCHAR(2048), link VARCHAR(255), linktext VARCHAR(255), guid VARCHAR(36),
  pubDate DATETIME, category VARCHAR(64), rating VARCHAR(64), geoRestriction VARCHAR(64),
  startDate DATETIME, duration INTEGER);
CREATE UNIQUE INDEX ProgramItemIndex1 ON Program(channelId, programId);

INSERT INTO Program VALUES('news', '1', 'Morning News', 'Placeholder programme.', '', '', '',
  '2009-06-01 00:00:00', 'News', '', '', '2009-06-01 06:00:00', 10800);
INSERT INTO Program VALUES('news', '2', 'Midday News', 'Placeholder programme.', '', '', '',
  '2009-06-01 00:00:00', 'News', '', '', '2009-06-01 12:00:00', 3600);
INSERT INTO Program VALUES('music', '1', 'Charts', 'Placeholder programme.', '', '', '',
  '2009-06-01 00:00:00', 'Music', '', '', '2009-06-01 18:00:00', 7200);
