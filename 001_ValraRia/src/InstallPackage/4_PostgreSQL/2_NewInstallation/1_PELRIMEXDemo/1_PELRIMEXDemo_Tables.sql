-- PELRIMEXDemo on PostgreSQL: a small client database to query (customers, products, orders).
-- Runs as the PostgreSQL administrator, connected to the PELRIMEXDemo database.

CREATE TABLE public."Customer" (
    "CustomerId"   serial PRIMARY KEY,
    "CustomerName" varchar(100) NOT NULL,
    "City"         varchar(60),
    "Country"      varchar(60),
    "Email"        varchar(120),
    "CreatedDate"  date NOT NULL
);

CREATE TABLE public."Product" (
    "ProductId"   serial PRIMARY KEY,
    "ProductName" varchar(100) NOT NULL,
    "Category"    varchar(60),
    "UnitPrice"   numeric(10, 2) NOT NULL,
    "IsActive"    boolean NOT NULL DEFAULT true
);

CREATE TABLE public."CustomerOrder" (
    "OrderId"    serial PRIMARY KEY,
    "CustomerId" integer NOT NULL REFERENCES public."Customer" ("CustomerId"),
    "OrderDate"  date NOT NULL,
    "Status"     varchar(20) NOT NULL
);

CREATE TABLE public."OrderLine" (
    "OrderLineId" serial PRIMARY KEY,
    "OrderId"     integer NOT NULL REFERENCES public."CustomerOrder" ("OrderId"),
    "ProductId"   integer NOT NULL REFERENCES public."Product" ("ProductId"),
    "Quantity"    integer NOT NULL,
    "UnitPrice"   numeric(10, 2) NOT NULL
);

INSERT INTO public."Customer" ("CustomerName", "City", "Country", "Email", "CreatedDate") VALUES
    ('Alder Outfitters', 'Portland', 'USA', 'orders@alder.example', '2023-01-15'),
    ('Birchwood Supply', 'Leeds', 'UK', 'buying@birchwood.example', '2023-03-02'),
    ('Cedar & Co', 'Lyon', 'France', 'contact@cedar.example', '2023-06-20'),
    ('Dunmore Traders', 'Cork', 'Ireland', 'sales@dunmore.example', '2024-02-11'),
    ('Elmstead Goods', 'Toronto', 'Canada', 'hello@elmstead.example', '2024-05-30');

INSERT INTO public."Product" ("ProductName", "Category", "UnitPrice", "IsActive") VALUES
    ('Canvas Jacket', 'Outerwear', 89.00, true),
    ('Wool Sweater', 'Knitwear', 64.50, true),
    ('Trail Boots', 'Footwear', 120.00, true),
    ('Linen Shirt', 'Shirts', 39.90, true),
    ('Rain Hat', 'Accessories', 22.00, false);

INSERT INTO public."CustomerOrder" ("CustomerId", "OrderDate", "Status") VALUES
    (1, '2024-01-10', 'Shipped'),
    (1, '2024-03-22', 'Shipped'),
    (2, '2024-02-05', 'Open'),
    (3, '2024-04-18', 'Shipped'),
    (4, '2024-06-01', 'Cancelled'),
    (5, '2024-07-09', 'Open');

INSERT INTO public."OrderLine" ("OrderId", "ProductId", "Quantity", "UnitPrice") VALUES
    (1, 1, 2, 89.00),
    (1, 4, 3, 39.90),
    (2, 2, 1, 64.50),
    (3, 3, 4, 120.00),
    (4, 1, 1, 89.00),
    (4, 5, 2, 22.00),
    (5, 2, 6, 64.50),
    (6, 3, 1, 120.00),
    (6, 4, 2, 39.90);

-- PELRIMEXLogin reads the demo data when the role exists (the installer creates it first).
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'PELRIMEXLogin') THEN
        GRANT USAGE ON SCHEMA public TO "PELRIMEXLogin";
        GRANT SELECT ON ALL TABLES IN SCHEMA public TO "PELRIMEXLogin";
    END IF;
END
$$;
