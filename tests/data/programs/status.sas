%let TEXT=done for &REGION;
%let COUNT=42;
%let RATE=2.5;
%let DAY=2020-01-31;
%let CLOCK=10:30:00;
%let STAMP=01JAN2020:10:30:00;
%let BADCOUNT=many;
%let SYSCC=4;
Region &REGION. for &_METAPERSON
<b>&amp; done</b>
