-- PELRIMEXDemo on PostgreSQL: a view over the demo orders, created again on upgrade.
-- The installer passes this file through string.Format (with the server name), so it holds no
-- curly braces.
CREATE OR REPLACE VIEW public."vCustomerOrderTotal" AS
SELECT c."CustomerId", c."CustomerName", o."OrderId", o."OrderDate", o."Status",
       SUM(l."Quantity" * l."UnitPrice") AS "OrderTotal"
FROM public."Customer" c
JOIN public."CustomerOrder" o ON o."CustomerId" = c."CustomerId"
JOIN public."OrderLine" l ON l."OrderId" = o."OrderId"
GROUP BY c."CustomerId", c."CustomerName", o."OrderId", o."OrderDate", o."Status";

DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'PELRIMEXLogin') THEN
        GRANT SELECT ON public."vCustomerOrderTotal" TO "PELRIMEXLogin";
    END IF;
END
$$;
