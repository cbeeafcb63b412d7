-- PostgreSQL schema of the Flower shop site (003_Flower), with its one admin customer.
-- Safe to run again: it creates what is missing and adds the admin only once.

CREATE TABLE IF NOT EXISTS customer (
    customerid   serial PRIMARY KEY,
    customername text,
    cellno       text,
    address      text,
    email        text,
    username     text,
    password     text
);

CREATE TABLE IF NOT EXISTS product (
    productid    serial PRIMARY KEY,
    productname  text,
    productcost  numeric(18,2) NOT NULL DEFAULT 0,
    filename     text,
    imagesize    int4 NOT NULL DEFAULT 0,
    imagedata    bytea
);

INSERT INTO customer (customername, cellno, address, email, username, password)
SELECT 'Administrator', '', '', 'admin@flower.local', 'admin', 'admin'
WHERE NOT EXISTS (SELECT 1 FROM customer WHERE username = 'admin');
