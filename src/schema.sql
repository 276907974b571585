-- The competition database's tables, with the columns that the web service reads and writes.
CREATE TABLE Entrants (
    id integer PRIMARY KEY,
    name text
);

CREATE TABLE panelStatus (
    panel integer,
    entrant integer,
    round integer,
    statusTF text,
    StatusJ7 text,
    StatusJ8 text
);

CREATE TABLE Scores (
    entrant integer,
    round integer,
    panel integer,
    judge integer,
    tof double precision,
    d1 integer, d2 integer, d3 integer, d4 integer, d5 integer, d6 integer,
    d7 integer, d8 integer, d9 integer, d10 integer, d11 integer
);

CREATE TABLE routines (
    full_result text,
    maturity text,
    created_at timestamp NOT NULL DEFAULT now()
);
