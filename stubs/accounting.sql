-- Stand-in for the local accounting database that SellerSign copies from (type "M", MySQL/MariaDB):
-- customers, items and invoices with a few rows. The invoices table is the one the seed's invoice
-- definition names (invoicetable "invoices", recordidfield "id", invoicenofield "invoiceno",
-- invtemplatefield "invoicetemplate", serialfield "serial"); its ids are the seed invoices' sourceid.
-- Load as the database administrator: mysql < stubs/accounting.sql
CREATE DATABASE IF NOT EXISTS accounting CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'sellersign'@'localhost' IDENTIFIED BY 'sellersign';
CREATE USER IF NOT EXISTS 'sellersign'@'127.0.0.1' IDENTIFIED BY 'sellersign';
GRANT ALL PRIVILEGES ON accounting.* TO 'sellersign'@'localhost';
GRANT ALL PRIVILEGES ON accounting.* TO 'sellersign'@'127.0.0.1';
USE accounting;
DROP TABLE IF EXISTS customers, items, invoices;

CREATE TABLE customers (
  code VARCHAR(20) PRIMARY KEY,
  name VARCHAR(200) NOT NULL,
  taxcode VARCHAR(20),
  address VARCHAR(200)
);
INSERT INTO customers VALUES
  ('KH001', 'Công ty Khách Hàng A', '0102030405', '12 Lý Thường Kiệt, Hà Nội'),
  ('KH002', 'Nguyễn Văn B', NULL, '45 Lê Lợi, TP Hồ Chí Minh'),
  ('KH003', 'Trần Thị C', NULL, '7 Trần Phú, Đà Nẵng');

CREATE TABLE items (
  code VARCHAR(20) PRIMARY KEY,
  name VARCHAR(200) NOT NULL,
  unit VARCHAR(20),
  price DECIMAL(18, 2)
);
INSERT INTO items VALUES
  ('VT001', 'Bút bi', 'cái', 5000),
  ('VT002', 'Giấy A4', 'ram', 70000),
  ('VT003', 'Máy tính', 'bộ', 9500000),
  ('VT004', 'Bàn phím', 'cái', 350000);

CREATE TABLE invoices (
  id INT PRIMARY KEY,
  invoicedate DATE NOT NULL,
  customercode VARCHAR(20) NOT NULL,
  amount DECIMAL(18, 2) NOT NULL,
  invoicetemplate VARCHAR(20),
  serial VARCHAR(20),
  invoiceno VARCHAR(20)
);
INSERT INTO invoices (id, invoicedate, customercode, amount) VALUES
  (1, '2026-12-01', 'KH001', 190000),
  (2, '2026-12-02', 'KH002', 9500000),
  (3, '2026-12-03', 'KH003', 350000);
