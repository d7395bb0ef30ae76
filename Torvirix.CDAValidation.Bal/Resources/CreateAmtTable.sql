INSERT INTO tbl_conceptqry (code, codesystem, codesystemname, codesystemversion, displayName, referenceSet, caseSensitive)
SELECT DISTINCT r.REFERENCEDCOMPONENTID, '2.16.840.1.113883.6.96', 'Australian Medicines Terminology (AMT)', '#version#', d.TERM, r.RefSet, CASE WHEN d.CASESIGNIFICANCEID = '900000000000017005' THEN '1' ELSE '0' END
FROM #tablename# r INNER JOIN Descriptions d ON d.CONCEPTID = r.REFERENCEDCOMPONENTID INNER JOIN Language l ON l.REFERENCEDCOMPONENTID = d.ID
