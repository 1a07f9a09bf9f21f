-- The 2.8.0 step runs no code after this script, and no schema change of this hop shows in the code.
SELECT 1;
