-- Helpers that the translated T-SQL calls; run by the stand-in on every start.
CREATE EXTENSION IF NOT EXISTS citext;
-- + between strings; the result compares ignoring case, as the columns do
CREATE OR REPLACE FUNCTION tsql_concat(text, text) RETURNS citext LANGUAGE sql IMMUTABLE AS 'SELECT ($1 || $2)::citext';
DROP OPERATOR IF EXISTS + (text, text);
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);
CREATE OR REPLACE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp(3) LANGUAGE sql AS 'SELECT localtimestamp(3)';
CREATE OR REPLACE FUNCTION getutcdate() RETURNS timestamp(3) LANGUAGE sql AS $$SELECT (now() AT TIME ZONE 'utc')::timestamp(3)$$;
CREATE OR REPLACE FUNCTION newid() RETURNS uuid LANGUAGE sql AS 'SELECT gen_random_uuid()';
CREATE OR REPLACE FUNCTION scope_identity() RETURNS numeric(38,0) LANGUAGE plpgsql AS $$
BEGIN RETURN lastval(); EXCEPTION WHEN object_not_in_prerequisite_state THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION len(text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT length(rtrim($1, ' '))$$;
CREATE OR REPLACE FUNCTION charindex(text, text, integer DEFAULT 1) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN strpos(lower(substr($2, greatest($3, 1))), lower($1)) = 0 THEN 0 ELSE strpos(lower(substr($2, greatest($3, 1))), lower($1)) + greatest($3, 1) - 1 END$$;
CREATE OR REPLACE FUNCTION stuff(text, integer, integer, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT overlay($1 placing $4 from $2 for $3)';
CREATE OR REPLACE FUNCTION isnumeric(text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT CASE WHEN $1 ~ '^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?\s*$' THEN 1 ELSE 0 END$$;
-- SUM over bigint is bigint, as in T-SQL (PostgreSQL's own is numeric); the stand-in's connections search public before pg_catalog
CREATE OR REPLACE AGGREGATE public.sum(bigint) (SFUNC = int8pl, STYPE = bigint, COMBINEFUNC = int8pl, PARALLEL = SAFE);
-- AVG over bigint is the truncated bigint, as in T-SQL (PostgreSQL's own is numeric)
CREATE OR REPLACE FUNCTION tsql_avg_step(bigint[], bigint) RETURNS bigint[] LANGUAGE sql IMMUTABLE STRICT AS 'SELECT ARRAY[$1[1] + 1, $1[2] + $2]';
CREATE OR REPLACE FUNCTION tsql_avg_final(bigint[]) RETURNS bigint LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN $1[1] > 0 THEN $1[2] / $1[1] END';
CREATE OR REPLACE AGGREGATE public.avg(bigint) (SFUNC = tsql_avg_step, STYPE = bigint[], FINALFUNC = tsql_avg_final, INITCOND = '{0,0}');
CREATE OR REPLACE FUNCTION round(double precision, integer) RETURNS double precision LANGUAGE sql IMMUTABLE AS 'SELECT round($1::numeric, $2)::double precision';
CREATE OR REPLACE FUNCTION datepart_unit(text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower($1) WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year' WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter'
    WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month' WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day' WHEN 'dy' THEN 'doy' WHEN 'y' THEN 'doy' WHEN 'dayofyear' THEN 'doy'
    WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week' WHEN 'dw' THEN 'dow' WHEN 'weekday' THEN 'dow' WHEN 'hh' THEN 'hour' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute'
    WHEN 'ss' THEN 'second' WHEN 's' THEN 'second' WHEN 'ms' THEN 'millisecond' ELSE lower($1) END$$;
CREATE OR REPLACE FUNCTION dateadd(text, double precision, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE datepart_unit($1) WHEN 'quarter' THEN $3 + make_interval(months => 3 * trunc($2)::int) WHEN 'doy' THEN $3 + make_interval(days => trunc($2)::int)
    WHEN 'millisecond' THEN $3 + $2 * interval '1 millisecond' ELSE $3 + trunc($2) * ('1 ' || datepart_unit($1))::interval END$$;
CREATE OR REPLACE FUNCTION datepart(text, timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE datepart_unit($1) WHEN 'dow' THEN extract(dow FROM $2)::int + 1 WHEN 'week' THEN extract(week FROM $2 + interval '1 day')::int
    ELSE date_part(datepart_unit($1), $2)::int END$$;
CREATE OR REPLACE FUNCTION datename(text, timestamp) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE datepart_unit($1) WHEN 'month' THEN trim(to_char($2, 'Month')) WHEN 'dow' THEN trim(to_char($2, 'Day')) ELSE datepart($1, $2)::text END$$;
CREATE OR REPLACE FUNCTION datediff(text, timestamp, timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE datepart_unit($1)
    WHEN 'year' THEN extract(year FROM $3)::int - extract(year FROM $2)::int
    WHEN 'quarter' THEN (extract(year FROM $3)::int * 4 + extract(quarter FROM $3)::int) - (extract(year FROM $2)::int * 4 + extract(quarter FROM $2)::int)
    WHEN 'month' THEN (extract(year FROM $3)::int * 12 + extract(month FROM $3)::int) - (extract(year FROM $2)::int * 12 + extract(month FROM $2)::int)
    WHEN 'week' THEN ((date_trunc('day', $3)::date - extract(dow FROM $3)::int) - (date_trunc('day', $2)::date - extract(dow FROM $2)::int)) / 7
    WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600)::int
    WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', $3) - date_trunc('minute', $2)) / 60)::int
    WHEN 'second' THEN extract(epoch FROM date_trunc('second', $3) - date_trunc('second', $2))::int
    WHEN 'millisecond' THEN (extract(epoch FROM $3 - $2) * 1000)::int
    ELSE $3::date - $2::date END$$;
CREATE OR REPLACE FUNCTION year(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(year FROM $1)::int';
CREATE OR REPLACE FUNCTION month(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(month FROM $1)::int';
CREATE OR REPLACE FUNCTION day(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(day FROM $1)::int';
CREATE OR REPLACE FUNCTION ts_add_days(timestamp, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$SELECT $1 + $2 * interval '1 day'$$;
CREATE OR REPLACE FUNCTION ts_sub_days(timestamp, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$SELECT $1 - $2 * interval '1 day'$$;
DO $$ BEGIN
  CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = ts_add_days);
  CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = ts_sub_days);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
-- a citext column compared with a text value ignores case too
CREATE OR REPLACE FUNCTION citext_text_eq(citext, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = $2::citext';
CREATE OR REPLACE FUNCTION text_citext_eq(text, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::citext = $2';
CREATE OR REPLACE FUNCTION citext_text_ne(citext, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> $2::citext';
CREATE OR REPLACE FUNCTION text_citext_ne(text, citext) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1::citext <> $2';
DO $$ BEGIN
  CREATE OPERATOR = (LEFTARG = citext, RIGHTARG = text, FUNCTION = citext_text_eq, COMMUTATOR = =, NEGATOR = <>);
  CREATE OPERATOR = (LEFTARG = text, RIGHTARG = citext, FUNCTION = text_citext_eq, COMMUTATOR = =, NEGATOR = <>);
  CREATE OPERATOR <> (LEFTARG = citext, RIGHTARG = text, FUNCTION = citext_text_ne, COMMUTATOR = <>, NEGATOR = =);
  CREATE OPERATOR <> (LEFTARG = text, RIGHTARG = citext, FUNCTION = text_citext_ne, COMMUTATOR = <>, NEGATOR = =);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
