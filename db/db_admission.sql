-- The database and tables that src/DB.cs reads and writes.
CREATE DATABASE IF NOT EXISTS db_admission;
USE db_admission;

CREATE TABLE IF NOT EXISTS register (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(255),
  Email VARCHAR(255),
  MomenUnix VARCHAR(255),
  SchoolID INT,
  PriceFormulir INT,
  RegisterAT DATETIME
);

CREATE TABLE IF NOT EXISTS register_verification (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  RegisterID INT
);

CREATE TABLE IF NOT EXISTS register_deleted (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  RegisterID INT,
  Name VARCHAR(255),
  Email VARCHAR(255),
  MomenUnix VARCHAR(255),
  SchoolID INT,
  PriceFormulir INT,
  RegisterAT DATETIME,
  DeletedAT DATE
);

CREATE TABLE IF NOT EXISTS deadline_register (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Longtime INT,
  active TINYINT,
  CreateAT DATETIME
);
