-- PELRIMEXDemo on SQL Server: a small client database to query (customers, products, orders), the
-- same tables and rows as the PostgreSQL and MariaDB demo, and a view over the orders.
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE PELRIMEXDemo;
GO

CREATE TABLE dbo.Customer (
    CustomerId   INT IDENTITY(1, 1) PRIMARY KEY,
    CustomerName NVARCHAR(100) NOT NULL,
    City         NVARCHAR(60) NULL,
    Country      NVARCHAR(60) NULL,
    Email        NVARCHAR(120) NULL,
    CreatedDate  DATE NOT NULL
);

CREATE TABLE dbo.Product (
    ProductId   INT IDENTITY(1, 1) PRIMARY KEY,
    ProductName NVARCHAR(100) NOT NULL,
    Category    NVARCHAR(60) NULL,
    UnitPrice   DECIMAL(10, 2) NOT NULL,
    IsActive    BIT NOT NULL DEFAULT 1
);

CREATE TABLE dbo.CustomerOrder (
    OrderId    INT IDENTITY(1, 1) PRIMARY KEY,
    CustomerId INT NOT NULL REFERENCES dbo.Customer (CustomerId),
    OrderDate  DATE NOT NULL,
    Status     NVARCHAR(20) NOT NULL
);

CREATE TABLE dbo.OrderLine (
    OrderLineId INT IDENTITY(1, 1) PRIMARY KEY,
    OrderId     INT NOT NULL REFERENCES dbo.CustomerOrder (OrderId),
    ProductId   INT NOT NULL REFERENCES dbo.Product (ProductId),
    Quantity    INT NOT NULL,
    UnitPrice   DECIMAL(10, 2) NOT NULL
);

INSERT INTO dbo.Customer (CustomerName, City, Country, Email, CreatedDate) VALUES
    (N'Alder Outfitters', N'Portland', N'USA', N'orders@alder.example', '2023-01-15'),
    (N'Birchwood Supply', N'Leeds', N'UK', N'buying@birchwood.example', '2023-03-02'),
    (N'Cedar & Co', N'Lyon', N'France', N'contact@cedar.example', '2023-06-20'),
    (N'Dunmore Traders', N'Cork', N'Ireland', N'sales@dunmore.example', '2024-02-11'),
    (N'Elmstead Goods', N'Toronto', N'Canada', N'hello@elmstead.example', '2024-05-30');

INSERT INTO dbo.Product (ProductName, Category, UnitPrice, IsActive) VALUES
    (N'Canvas Jacket', N'Outerwear', 89.00, 1),
    (N'Wool Sweater', N'Knitwear', 64.50, 1),
    (N'Trail Boots', N'Footwear', 120.00, 1),
    (N'Linen Shirt', N'Shirts', 39.90, 1),
    (N'Rain Hat', N'Accessories', 22.00, 0);

INSERT INTO dbo.CustomerOrder (CustomerId, OrderDate, Status) VALUES
    (1, '2024-01-10', N'Shipped'),
    (1, '2024-03-22', N'Shipped'),
    (2, '2024-02-05', N'Open'),
    (3, '2024-04-18', N'Shipped'),
    (4, '2024-06-01', N'Cancelled'),
    (5, '2024-07-09', N'Open');

INSERT INTO dbo.OrderLine (OrderId, ProductId, Quantity, UnitPrice) VALUES
    (1, 1, 2, 89.00),
    (1, 4, 3, 39.90),
    (2, 2, 1, 64.50),
    (3, 3, 4, 120.00),
    (4, 1, 1, 89.00),
    (4, 5, 2, 22.00),
    (5, 2, 6, 64.50),
    (6, 3, 1, 120.00),
    (6, 4, 2, 39.90);
GO

CREATE VIEW dbo.vCustomerOrderTotal
AS
SELECT c.CustomerId, c.CustomerName, o.OrderId, o.OrderDate, o.Status,
       SUM(l.Quantity * l.UnitPrice) AS OrderTotal
FROM dbo.Customer c
JOIN dbo.CustomerOrder o ON o.CustomerId = c.CustomerId
JOIN dbo.OrderLine l ON l.OrderId = o.OrderId
GROUP BY c.CustomerId, c.CustomerName, o.OrderId, o.OrderDate, o.Status;
GO
