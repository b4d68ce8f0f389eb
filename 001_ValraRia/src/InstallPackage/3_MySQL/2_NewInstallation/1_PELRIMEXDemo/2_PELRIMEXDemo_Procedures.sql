-- PELRIMEXDemo on MariaDB/MySQL: a view over the demo orders, created again on upgrade.
USE PELRIMEXDemo;

CREATE OR REPLACE VIEW vCustomerOrderTotal AS
SELECT c.CustomerId, c.CustomerName, o.OrderId, o.OrderDate, o.Status,
       SUM(l.Quantity * l.UnitPrice) AS OrderTotal
FROM Customer c
JOIN CustomerOrder o ON o.CustomerId = c.CustomerId
JOIN OrderLine l ON l.OrderId = o.OrderId
GROUP BY c.CustomerId, c.CustomerName, o.OrderId, o.OrderDate, o.Status;
