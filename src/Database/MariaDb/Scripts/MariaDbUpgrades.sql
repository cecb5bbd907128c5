-- Changes to tables that already exist (ADD COLUMN IF NOT EXISTS ...). None yet.
DO 0;
