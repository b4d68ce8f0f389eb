-- PELRIMEXDemo on MariaDB/MySQL: a small client database to query (customers, products, orders).
-- Runs as the database administrator; the database is made again from nothing.

DROP DATABASE IF EXISTS PELRIMEXDemo;
CREATE DATABASE PELRIMEXDemo CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
USE PELRIMEXDemo;

CREATE TABLE Customer (
    CustomerId   int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CustomerName varchar(100) NOT NULL,
    City         varchar(60),
    Country      varchar(60),
    Email        varchar(120),
    CreatedDate  date NOT NULL
);

CREATE TABLE Product (
    ProductId   int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ProductName varchar(100) NOT NULL,
    Category    varchar(60),
    UnitPrice   decimal(10, 2) NOT NULL,
    IsActive    tinyint(1) NOT NULL DEFAULT 1
);

CREATE TABLE CustomerOrder (
    OrderId    int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CustomerId int NOT NULL,
    OrderDate  date NOT NULL,
    Status     varchar(20) NOT NULL,
    FOREIGN KEY (CustomerId) REFERENCES Customer (CustomerId)
);

CREATE TABLE OrderLine (
    OrderLineId int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    OrderId     int NOT NULL,
    ProductId   int NOT NULL,
    Quantity    int NOT NULL,
    UnitPrice   decimal(10, 2) NOT NULL,
    FOREIGN KEY (OrderId) REFERENCES CustomerOrder (OrderId),
    FOREIGN KEY (ProductId) REFERENCES Product (ProductId)
);

INSERT INTO Customer (CustomerName, City, Country, Email, CreatedDate) VALUES
    ('Alder Outfitters', 'Portland', 'USA', 'orders@alder.example', '2023-01-15'),
    ('Birchwood Supply', 'Leeds', 'UK', 'buying@birchwood.example', '2023-03-02'),
    ('Cedar & Co', 'Lyon', 'France', 'contact@cedar.example', '2023-06-20'),
    ('Dunmore Traders', 'Cork', 'Ireland', 'sales@dunmore.example', '2024-02-11'),
    ('Elmstead Goods', 'Toronto', 'Canada', 'hello@elmstead.example', '2024-05-30');

INSERT INTO Product (ProductName, Category, UnitPrice, IsActive) VALUES
    ('Canvas Jacket', 'Outerwear', 89.00, 1),
    ('Wool Sweater', 'Knitwear', 64.50, 1),
    ('Trail Boots', 'Footwear', 120.00, 1),
    ('Linen Shirt', 'Shirts', 39.90, 1),
    ('Rain Hat', 'Accessories', 22.00, 0);

INSERT INTO CustomerOrder (CustomerId, OrderDate, Status) VALUES
    (1, '2024-01-10', 'Shipped'),
    (1, '2024-03-22', 'Shipped'),
    (2, '2024-02-05', 'Open'),
    (3, '2024-04-18', 'Shipped'),
    (4, '2024-06-01', 'Cancelled'),
    (5, '2024-07-09', 'Open');

INSERT INTO OrderLine (OrderId, ProductId, Quantity, UnitPrice) VALUES
    (1, 1, 2, 89.00),
    (1, 4, 3, 39.90),
    (2, 2, 1, 64.50),
    (3, 3, 4, 120.00),
    (4, 1, 1, 89.00),
    (4, 5, 2, 22.00),
    (5, 2, 6, 64.50),
    (6, 3, 1, 120.00),
    (6, 4, 2, 39.90);
