-- Schema and seed of the host's database (ADDRESSES, the query table of user ADMIN, the host's
-- blocking list), served by the SQL Server stand-in tds.py.
CREATE TABLE ADDRESSES (ID int identity primary key, COMPANY nvarchar(255), STREET nvarchar(255), ZIP nvarchar(10), CITY nvarchar(255), PHONE nvarchar(50), EMAIL nvarchar(255), URL nvarchar(255), OPTISERVERID int null);
CREATE TABLE QUERY_ADMIN (ID int);
CREATE TABLE BLOCKLIST (ID int);
INSERT INTO ADDRESSES (COMPANY, STREET, ZIP, CITY, PHONE, EMAIL, URL, OPTISERVERID) VALUES
  (N'Müller Maschinenbau GmbH', N'Hauptstraße 12', N'10115', N'Berlin', N'030 1234567', N'info@mueller-maschinenbau.example', N'www.mueller-maschinenbau.example', NULL),
  (N'Schmidt & Söhne KG', N'Hafenweg 3', N'20457', N'Hamburg', N'040 7654321', N'kontakt@schmidt-soehne.example', N'www.schmidt-soehne.example', NULL),
  (N'Bäckerei Weber', N'Marktplatz 5', N'80331', N'München', N'089 112233', N'weber@baeckerei-weber.example', NULL, 1002),
  (N'Fischer Logistik AG', N'Industriestraße 40', N'10117', N'Berlin', N'030 998877', N'info@fischer-logistik.example', N'www.fischer-logistik.example', NULL);
INSERT INTO BLOCKLIST (ID) VALUES (2);
